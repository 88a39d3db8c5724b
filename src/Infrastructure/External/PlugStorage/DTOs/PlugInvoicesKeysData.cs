using System.Text.Json.Serialization;

namespace AlmeRa.Infrastructure.External.PlugStorage.DTOs;

/// <summary>
/// One page of keys: the last key of the page (the next page starts after it), the number of keys
/// and the keys themselves.
/// </summary>
internal sealed record PlugInvoicesKeysData(
    [property: JsonPropertyName("last_id")] string? LastId,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("invoices")] IReadOnlyList<string>? Invoices
);
