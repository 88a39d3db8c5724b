/*
 * Maps a JSON object whose data property deserialises into PlugInvoicesKeysData.
 */
using System.Text.Json.Serialization;

namespace AlmeRa.Infrastructure.External.PlugStorage.DTOs;

internal sealed record PlugInvoicesKeysEnvelope(
    [property: JsonPropertyName("data")] PlugInvoicesKeysData Data
);
