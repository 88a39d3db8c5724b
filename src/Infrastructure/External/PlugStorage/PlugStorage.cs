/*
 * Wraps the three storage API calls in methods that return result objects instead of throwing.
 * Each public method builds a request with CriarRequisicao and sends it through ExecutarAsync,
 * which turns HTTP errors and transport failures into an ok flag, the body and an error text. The
 * body is then read into a PlugStorageResult or a PlugInvoicesKeysResponse. The only state is the
 * injected HttpClient, which all calls share.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AlmeRa.Domain.Contracts;
using AlmeRa.Domain.Interfaces.Infrastructure.External.PlugStorage;
using AlmeRa.Infrastructure.External.PlugStorage.DTOs;

namespace AlmeRa.Infrastructure.External.PlugStorage;

/// <summary>
/// Client of the PlugStorage / Nota Segura storage API, built by the typed HttpClient registered
/// in ConfigureService. Every call authenticates with HTTP Basic (e-mail and password):
///   POST {url}/invoices            JSON { "xml", "document_type" }   -> { "message", "data": { "link", "hash" } }
///   GET  {url}/invoices/keys       ?mod&amp;date_ini&amp;date_end&amp;limit&amp;last_id  -> { "data": { "last_id", "count", "invoices" } }
///   GET  {url}/invoices/xml        ?invoice_key                       -> the document's XML
/// An HTTP error or a transport failure is returned as a failed result carrying the API's message,
/// never thrown; only a cancellation requested through ct is.
/// </summary>
public sealed class PlugStorage : IPlugStorage
{
    private readonly HttpClient _http;

    public PlugStorage(HttpClient http)
    {
        // A null client fails at construction rather than at the first call.
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public async Task<PlugStorageResult> EnviarXmlAsync(string baseUrl, string email, string senha, string xml, string tipoDocumento, CancellationToken ct = default)
    {
        using var req = CriarRequisicao(HttpMethod.Post, $"{baseUrl}/invoices", email, senha);
        // The body is a JSON object with xml and document_type keys, serialized from an anonymous
        // object so the names appear as written.
        req.Content = new StringContent(JsonSerializer.Serialize(new { xml, document_type = tipoDocumento }), Encoding.UTF8, "application/json");

        var (ok, texto, erro) = await ExecutarAsync(req, ct);
        // On a failed call the raw body is kept in the result next to the error text.
        if (!ok)
            return PlugStorageResult.Fail(erro, texto);

        try
        {
            using var doc = JsonDocument.Parse(texto);
            // Without a data property, the default JsonElement is not an object, so LerTexto
            // returns null for link and hash and the upload still counts as a success.
            var data = doc.RootElement.TryGetProperty("data", out var d) ? d : default;
            return PlugStorageResult.Ok(LerTexto(doc.RootElement, "message"), LerTexto(data, "link"), LerTexto(data, "hash"), texto);
        }
        catch (JsonException ex)
        {
            // A success status with a body that is not JSON is reported as a failure, keeping the
            // raw text.
            return PlugStorageResult.Fail($"Resposta inválida da API: {ex.Message}", texto);
        }
    }

    public async Task<PlugInvoicesKeysResponse> ListarChavesEntradasAsync(
        string baseUrl,
        string email,
        string senha,
        DateTime dataInicial,
        DateTime dataFinal,
        string modelo,
        int limit,
        string? lastId,
        CancellationToken ct = default)
    {
        // Dates are sent as yyyy-MM-dd and the model is escaped. last_id is added only when a
        // previous key is given, that is, from the second page on.
        var url = $"{baseUrl}/invoices/keys?mod={Uri.EscapeDataString(modelo)}&date_ini={dataInicial:yyyy-MM-dd}&date_end={dataFinal:yyyy-MM-dd}&limit={limit}";
        if (!string.IsNullOrEmpty(lastId))
            url += $"&last_id={Uri.EscapeDataString(lastId)}";

        using var req = CriarRequisicao(HttpMethod.Get, url, email, senha);
        var (ok, texto, erro) = await ExecutarAsync(req, ct);
        // A failure returns the lastId it was called with and an empty key list, so a caller
        // iterating the keys sees none.
        if (!ok)
            return PlugInvoicesKeysResponse.Fail(erro, lastId, Array.Empty<string>());

        try
        {
            // A body without data, or with data set to null, is a failure. A missing last_id or
            // invoice list becomes an empty string or an empty list.
            var data = JsonSerializer.Deserialize<PlugInvoicesKeysEnvelope>(texto)?.Data;
            if (data is null)
                return PlugInvoicesKeysResponse.Fail("Resposta da API sem o objeto 'data'.", lastId, Array.Empty<string>());

            return PlugInvoicesKeysResponse.Ok(data.LastId ?? string.Empty, data.Count, data.Invoices ?? Array.Empty<string>());
        }
        catch (JsonException ex)
        {
            return PlugInvoicesKeysResponse.Fail($"Resposta inválida da API: {ex.Message}", lastId, Array.Empty<string>());
        }
    }

    /// <summary>
    /// On success the XML is in Raw.
    /// </summary>
    public async Task<PlugStorageResult> BaixarXmlEntradaAsync(
        string baseUrl,
        string email,
        string senha,
        string invoiceKey,
        CancellationToken ct = default)
    {
        using var req = CriarRequisicao(HttpMethod.Get, $"{baseUrl}/invoices/xml?invoice_key={Uri.EscapeDataString(invoiceKey)}", email, senha);
        var (ok, texto, erro) = await ExecutarAsync(req, ct);
        // The body is returned unchanged in Raw, without checking that it is XML; an error body
        // also travels in Raw of the failed result.
        return ok ? PlugStorageResult.Ok("XML obtido.", null, null, texto) : PlugStorageResult.Fail(erro, texto);
    }

    private static HttpRequestMessage CriarRequisicao(HttpMethod metodo, string url, string email, string senha)
    {
        var req = new HttpRequestMessage(metodo, url);
        // The Basic credentials are e-mail:password encoded as UTF-8 and then Base64, and they are
        // sent on every request.
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{email}:{senha}")));
        return req;
    }

    /// <summary>
    /// The error text is the API's "message" when the body has one, with the HTTP status in front.
    /// </summary>
    private async Task<(bool Ok, string Texto, string Erro)> ExecutarAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try
        {
            // The response is disposed here after its body is read as text, so callers only ever
            // handle strings.
            using var resp = await _http.SendAsync(req, ct);
            var texto = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
                return (true, texto, string.Empty);

            // When the failed body is JSON with a string message, the error reads, for example,
            // "HTTP 400: " followed by that message.
            string? mensagem = null;
            try
            {
                using var doc = JsonDocument.Parse(texto);
                mensagem = LerTexto(doc.RootElement, "message");
            }
            catch (JsonException)
            {
                // corpo sem JSON: fica o motivo HTTP
            }

            // When no message was found, the status reason phrase follows the code instead.
            return (false, texto, $"HTTP {(int)resp.StatusCode}: {mensagem ?? resp.ReasonPhrase}");
        }
        catch (HttpRequestException ex)
        {
            return (false, string.Empty, $"Falha de comunicação com a API: {ex.Message}");
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException while ct is not cancelled is treated as the HttpClient
            // timing out. When ct is cancelled, the filter lets the exception propagate.
            return (false, string.Empty, $"Tempo esgotado na comunicação com a API: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the property only when the element is an object and the value is a JSON string;
    /// numbers, null, missing keys and non-object elements all give null.
    /// </summary>
    private static string? LerTexto(JsonElement elemento, string nome)
        => elemento.ValueKind == JsonValueKind.Object && elemento.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.String
            ? valor.GetString()
            : null;
}
