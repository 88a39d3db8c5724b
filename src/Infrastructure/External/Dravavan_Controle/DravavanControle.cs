/*
 * Sends an execution report to a remote HTTP API as JSON and reports success as a bool.
 * ReportarExecucaoAsync serialises the payload once, logs its size and SHA-256 hash, then hands
 * the same string to TrySendHttpsWithTlsFallback, which walks the TLS profiles in order, building
 * a fresh HttpClient per profile and retrying each attempt according to the kind of failure. The
 * plain HTTP path is reached only when the legacy fallback constant is true. Each failure path
 * logs the error and then an export entry whose hash matches the one logged at the start, so
 * entries of one send can be correlated.
 */
using AlmeRa.Domain.Interfaces.Infrastructure.External.Dravavan_Controle;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using AlmeRa.Domain.Models.Dravavan_Controle;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeRa.Infrastructure.External.Dravavan_Controle;

public sealed class DravavanControle : IDravavanControle
{
    /// <summary>
    /// Target of every HTTPS attempt; the fallback URI below is derived from it.
    /// </summary>
    private static readonly Uri EndpointHttps =
        new("https://api.relatorios.example/Report/Execucao");

    /// <summary>
    /// Same host and path as the HTTPS endpoint, with the scheme switched to http and the port
    /// forced to 80.
    /// </summary>
    private static readonly Uri EndpointHttpFallback =
        new UriBuilder(EndpointHttps) { Scheme = "http", Port = 80 }.Uri;

    /// <summary>
    /// Sent as the X-API-KEY header on every request through PrepareHeaders.
    /// </summary>
    private const string ApiKey = "YOUR_API_KEY";

    // Desligado por padrão (mais alinhado ao ambiente client-only)
    private const bool EnableLegacyTlsFallback = false;

    // Limite para log "seguro" (não logar payload inteiro com PII)
    private const int MaxPostmanJsonChars = 12000;

    private readonly ILogHelper _log;

    /// <summary>
    /// A null logger fails at construction, since every send path logs.
    /// </summary>
    public DravavanControle(ILogHelper log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Returns true only after a 2xx response; a null payload, a non-retryable status or exhausted
    /// retries give false, while cancellation through ct surfaces as an OperationCanceledException
    /// because the catch filters let it through.
    /// </summary>
    public async Task<bool> ReportarExecucaoAsync(
        DravavanControleReportExecucaoPayload payload,
        int timeoutSeconds = 30,
        CancellationToken ct = default)
    {
        // Returns before serialising or logging anything.
        if (payload == null) return false;

        // camelCase names and omitted nulls define the wire format; the compact output is what
        // gets sent, byte-counted and hashed.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        // Serialised once so every attempt and every log entry refers to the same exact string.
        var jsonPayload = JsonSerializer.Serialize(payload, jsonOptions);

        // The start entry carries identifying fields, the UTF-8 byte count and the hash, not the
        // body itself.
        _log.LogInfoAsync(
            "Controle | Envio iniciado",
            new
            {
                HttpsUri = EndpointHttps.ToString(),
                HttpUri = EndpointHttpFallback.ToString(),
                payload.Identificador,
                payload.Cnpj,
                payload.ErpCodigo,
                payload.Host,
                payload.Versao,
                payload.DataVersao,
                payload.Comando,
                payload.Status,
                PayloadBytes = Encoding.UTF8.GetByteCount(jsonPayload),
                PayloadSha256 = Sha256Hex(jsonPayload)
            },
            "NotaSegura");

        // 1) HTTPS com múltiplos perfis de TLS (sem reflection, sem mexer no Enabled)
        if (await TrySendHttpsWithTlsFallback(jsonPayload, payload, timeoutSeconds, ct))
            return true;

        // 2) HTTP fallback (para quando TLS está ruim em Windows velho): só com EnableLegacyTlsFallback,
        // pois reenvia a chave e o payload em texto puro
        return EnableLegacyTlsFallback && await TrySendHttpFallback(jsonPayload, payload, timeoutSeconds, ct);
    }

    // ------------------------------------------------------------
    // HTTPS com fallback entre perfis de TLS (1.2 / 1.3)
    // ------------------------------------------------------------
    private async Task<bool> TrySendHttpsWithTlsFallback(
        string jsonPayload,
        DravavanControleReportExecucaoPayload payload,
        int timeoutSeconds,
        CancellationToken ct)
    {
        // Profiles are tried in list order, TLS 1.2 then TLS 1.3; the loop moves on when a
        // TLS-related HttpRequestException breaks out, or when all three attempts of a profile end
        // on transient statuses.
        var profiles = BuildTlsProfiles();

        foreach (var profile in profiles)
        {
            // Each profile gets its own client and handler restricted to that protocol; the using
            // disposes both before the next profile.
            using var http = CriarHttpClientHttps(timeoutSeconds, profile);
            // Headers are set once per client and reused by each attempt.
            PrepareHeaders(http);

            // Caps attempts per profile, so with two profiles at most six requests go out.
            const int maxTentativas = 3;

            for (var tentativa = 1; tentativa <= maxTentativas; tentativa++)
            {
                // A new content object per attempt, since the using disposes each one at the end
                // of its iteration.
                using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                try
                {
                    // Caller cancellation throws here; neither the timeout catch nor the general
                    // catch matches a cancelled token, so it propagates.
                    ct.ThrowIfCancellationRequested();

                    // PostAsync returns a response for any HTTP status; only transport failures
                    // and timeouts throw into the catches below.
                    var resp = await http.PostAsync(EndpointHttps, content, ct);
                    // The body is read for every status so both success and failure logs can
                    // include it.
                    var respText = await resp.Content.ReadAsStringAsync(ct);

                    // 429 and any 5xx count as transient; 4xx other than 429 and other non-success
                    // codes fall through to the definitive failure below.
                    if (resp.StatusCode == HttpStatusCode.TooManyRequests || (int)resp.StatusCode >= 500)
                    {
                        // Exponential backoff: attempt 1 waits 2000 ms, attempt 2 waits 4000 ms,
                        // attempt 3 waits 8000 ms.
                        var delayMs = (int)Math.Pow(2, tentativa) * 1000;
                        _log.LogWarnAsync(
                            "Controle | Retry por status transitório (HTTPS)",
                            new
                            {
                                Tentativa = tentativa,
                                Status = (int)resp.StatusCode,
                                Reason = resp.ReasonPhrase,
                                DelayMs = delayMs,
                                Transport = "HTTPS",
                                TlsProfile = profile.Name,
                                payload.Cnpj,
                                payload.Host,
                                payload.Comando
                            },
                            "NotaSegura");

                        // Each transient retry also logs the export entry before waiting.
                        LogPayloadForPostmanIfEnabled(
                            "Controle | Payload export (Postman) - status transitório (HTTPS)",
                            payload,
                            jsonPayload,
                            new { Tentativa = tentativa, Status = (int)resp.StatusCode, Reason = resp.ReasonPhrase, Transport = "HTTPS", TlsProfile = profile.Name });

                        // The delay honours ct, so cancelling during backoff ends the send with an
                        // exception.
                        await Task.Delay(delayMs, ct);
                        // After the third transient status the loop ends and the next TLS profile
                        // starts over at attempt 1; after the last profile the method returns
                        // false.
                        continue;
                    }

                    // IsSuccessStatusCode covers 200 through 299.
                    if (resp.IsSuccessStatusCode)
                    {
                        _log.LogInfoAsync(
                            "Controle | Envio OK",
                            new
                            {
                                Status = (int)resp.StatusCode,
                                Transport = "HTTPS",
                                TlsProfile = profile.Name,
                                payload.Cnpj,
                                payload.Host,
                                payload.Comando,
                                PayloadStatus = payload.Status,
                                Response = TryParseJsonOrRaw(respText)
                            },
                            "NotaSegura");

                        return true;
                    }

                    // Any other status is treated as final: no retry and no further TLS profile.
                    _log.LogErrorAsync(
                        "Controle | Envio falhou (HTTPS)",
                        new
                        {
                            Tentativa = tentativa,
                            Status = (int)resp.StatusCode,
                            Reason = resp.ReasonPhrase,
                            Transport = "HTTPS",
                            TlsProfile = profile.Name,
                            payload.Cnpj,
                            payload.Host,
                            payload.Comando,
                            PayloadStatus = payload.Status,
                            Response = TryParseJsonOrRaw(respText)
                        },
                        "NotaSegura");

                    LogPayloadForPostmanIfEnabled(
                        "Controle | Payload export (Postman) - falha definitiva (HTTPS)",
                        payload,
                        jsonPayload,
                        new { Tentativa = tentativa, Status = (int)resp.StatusCode, Reason = resp.ReasonPhrase, Transport = "HTTPS", TlsProfile = profile.Name });

                    return false;
                }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
                {
                    // Timeout / transporte instável
                    _log.LogWarnAsync(
                        "Controle | Timeout no envio (HTTPS)",
                        new
                        {
                            Tentativa = tentativa,
                            TimeoutSeconds = timeoutSeconds,
                            Transport = "HTTPS",
                            TlsProfile = profile.Name,
                            payload.Cnpj,
                            payload.Host,
                            payload.Comando,
                            Exception = ex.Message
                        },
                        "NotaSegura");

                    LogPayloadForPostmanIfEnabled(
                        "Controle | Payload export (Postman) - timeout (HTTPS)",
                        payload,
                        jsonPayload,
                        new { Tentativa = tentativa, TimeoutSeconds = timeoutSeconds, Transport = "HTTPS", TlsProfile = profile.Name, Exception = ex.Message });

                    // Timeouts retry immediately without backoff and stay on the same profile; the
                    // third one ends the send with false instead of trying TLS 1.3.
                    if (tentativa < maxTentativas) continue;
                    return false;
                }
                catch (HttpRequestException ex) when (IsSslRelated(ex))
                {
                    // SSL/TLS real -> tenta o próximo perfil
                    _log.LogWarnAsync(
                        "Controle | Falha SSL/TLS no HTTPS (perfil)",
                        new
                        {
                            Tentativa = tentativa,
                            Transport = "HTTPS",
                            TlsProfile = profile.Name,
                            payload.Cnpj,
                            payload.Host,
                            payload.Comando,
                            Exception = ex.Message,
                            Inner = ex.InnerException?.ToString()
                        },
                        "NotaSegura");

                    LogPayloadForPostmanIfEnabled(
                        "Controle | Payload export (Postman) - SSL/TLS (HTTPS)",
                        payload,
                        jsonPayload,
                        new { Tentativa = tentativa, Transport = "HTTPS", TlsProfile = profile.Name, Exception = ex.Message, Inner = ex.InnerException?.ToString() });

                    // Leaves the attempt loop at once, so the remaining attempts of this profile
                    // are skipped and the next profile starts; after the last profile the method
                    // returns false.
                    break; // próximo profile
                }
                catch (HttpRequestException ex)
                {
                    // Outras falhas de request/rede
                    _log.LogWarnAsync(
                        "Controle | HttpRequestException no envio (HTTPS)",
                        new
                        {
                            Tentativa = tentativa,
                            Transport = "HTTPS",
                            TlsProfile = profile.Name,
                            payload.Cnpj,
                            payload.Host,
                            payload.Comando,
                            Exception = ex.Message,
                            Inner = ex.InnerException?.ToString(),
                            StatusCode = (int?)ex.StatusCode
                        },
                        "NotaSegura");

                    LogPayloadForPostmanIfEnabled(
                        "Controle | Payload export (Postman) - HttpRequestException (HTTPS)",
                        payload,
                        jsonPayload,
                        new { Tentativa = tentativa, Transport = "HTTPS", TlsProfile = profile.Name, Exception = ex.Message, Inner = ex.InnerException?.ToString(), StatusCode = (int?)ex.StatusCode });

                    // Non-TLS request failures retry immediately on the same profile, with false
                    // after the third.
                    if (tentativa < maxTentativas) continue;
                    return false;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // Reached by any other exception, except a cancellation through ct, which the
                    // filter lets propagate.
                    _log.LogErrorAsync(
                        "Controle | Exceção não tratada no envio (HTTPS)",
                        new
                        {
                            Tentativa = tentativa,
                            Transport = "HTTPS",
                            TlsProfile = profile.Name,
                            payload.Cnpj,
                            payload.Host,
                            payload.Comando,
                            Exception = ex.Message,
                            Stack = ex.StackTrace
                        },
                        "NotaSegura");

                    LogPayloadForPostmanIfEnabled(
                        "Controle | Payload export (Postman) - exceção não tratada (HTTPS)",
                        payload,
                        jsonPayload,
                        new { Tentativa = tentativa, Transport = "HTTPS", TlsProfile = profile.Name, Exception = ex.Message });

                    // Same retry rule as the other exception paths: immediate retry, false after
                    // the third attempt.
                    if (tentativa < maxTentativas) continue;
                    return false;
                }
            }
        }

        // Reached only when the last profile ended by a TLS failure break or by three transient
        // statuses.
        return false;
    }

    // ------------------------------------------------------------
    // HTTP fallback (não recomendado, mas funcional quando TLS falha)
    // ------------------------------------------------------------
    private async Task<bool> TrySendHttpFallback(
        string jsonPayload,
        DravavanControleReportExecucaoPayload payload,
        int timeoutSeconds,
        CancellationToken ct)
    {
        // One client for all attempts, without any TLS options because the endpoint is plain http.
        using var http = CriarHttpClientHttp(timeoutSeconds);
        PrepareHeaders(http);

        // Fewer attempts than the HTTPS path, and no backoff between them.
        const int maxTentativas = 2;

        for (var tentativa = 1; tentativa <= maxTentativas; tentativa++)
        {
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            try
            {
                ct.ThrowIfCancellationRequested();

                var resp = await http.PostAsync(EndpointHttpFallback, content, ct);
                var respText = await resp.Content.ReadAsStringAsync(ct);

                // Unlike the HTTPS path, 429 and 5xx are not retried here: any non-2xx status logs
                // an error and returns false on the first response.
                if (resp.IsSuccessStatusCode)
                {
                    _log.LogInfoAsync(
                        "Controle | Envio OK",
                        new
                        {
                            Status = (int)resp.StatusCode,
                            Transport = "HTTP",
                            payload.Cnpj,
                            payload.Host,
                            payload.Comando,
                            PayloadStatus = payload.Status,
                            Response = TryParseJsonOrRaw(respText)
                        },
                        "NotaSegura");

                    return true;
                }

                _log.LogErrorAsync(
                    "Controle | Envio falhou (HTTP fallback)",
                    new
                    {
                        Tentativa = tentativa,
                        Status = (int)resp.StatusCode,
                        Reason = resp.ReasonPhrase,
                        Transport = "HTTP",
                        payload.Cnpj,
                        payload.Host,
                        payload.Comando,
                        PayloadStatus = payload.Status,
                        Response = TryParseJsonOrRaw(respText)
                    },
                    "NotaSegura");

                LogPayloadForPostmanIfEnabled(
                    "Controle | Payload export (Postman) - falha (HTTP fallback)",
                    payload,
                    jsonPayload,
                    new { Tentativa = tentativa, Status = (int)resp.StatusCode, Reason = resp.ReasonPhrase, Transport = "HTTP" });

                return false;
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                _log.LogWarnAsync(
                    "Controle | Timeout no envio (HTTP fallback)",
                    new
                    {
                        Tentativa = tentativa,
                        TimeoutSeconds = timeoutSeconds,
                        Transport = "HTTP",
                        payload.Cnpj,
                        payload.Host,
                        payload.Comando,
                        Exception = ex.Message
                    },
                    "NotaSegura");

                LogPayloadForPostmanIfEnabled(
                    "Controle | Payload export (Postman) - timeout (HTTP fallback)",
                    payload,
                    jsonPayload,
                    new { Tentativa = tentativa, TimeoutSeconds = timeoutSeconds, Transport = "HTTP", Exception = ex.Message });

                // Timeouts, request failures and other exceptions get one immediate retry; a
                // second failure returns false.
                if (tentativa < maxTentativas) continue;
                return false;
            }
            catch (HttpRequestException ex)
            {
                _log.LogWarnAsync(
                    "Controle | HttpRequestException no envio (HTTP fallback)",
                    new
                    {
                        Tentativa = tentativa,
                        Transport = "HTTP",
                        payload.Cnpj,
                        payload.Host,
                        payload.Comando,
                        Exception = ex.Message,
                        Inner = ex.InnerException?.ToString(),
                        StatusCode = (int?)ex.StatusCode
                    },
                    "NotaSegura");

                LogPayloadForPostmanIfEnabled(
                    "Controle | Payload export (Postman) - HttpRequestException (HTTP fallback)",
                    payload,
                    jsonPayload,
                    new { Tentativa = tentativa, Transport = "HTTP", Exception = ex.Message, Inner = ex.InnerException?.ToString(), StatusCode = (int?)ex.StatusCode });

                if (tentativa < maxTentativas) continue;
                return false;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogErrorAsync(
                    "Controle | Exceção não tratada no envio (HTTP fallback)",
                    new
                    {
                        Tentativa = tentativa,
                        Transport = "HTTP",
                        payload.Cnpj,
                        payload.Host,
                        payload.Comando,
                        Exception = ex.Message,
                        Stack = ex.StackTrace
                    },
                    "NotaSegura");

                LogPayloadForPostmanIfEnabled(
                    "Controle | Payload export (Postman) - exceção não tratada (HTTP fallback)",
                    payload,
                    jsonPayload,
                    new { Tentativa = tentativa, Transport = "HTTP", Exception = ex.Message });

                if (tentativa < maxTentativas) continue;
                return false;
            }
        }

        return false;
    }

    // ------------------------------------------------------------
    // Infra HTTP
    // ------------------------------------------------------------
    private static void PrepareHeaders(HttpClient http)
    {
        // Clearing first means the client carries exactly one API key header and a single JSON
        // Accept value.
        http.DefaultRequestHeaders.Clear();
        http.DefaultRequestHeaders.Add("X-API-KEY", ApiKey);
        http.DefaultRequestHeaders.Accept.Clear();
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Pairs a label used in log entries with the protocol set the handler is limited to.
    /// </summary>
    private sealed record TlsProfile(string Name, SslProtocols Protocols);

    /// <summary>
    /// The list order is the fallback order.
    /// </summary>
    private static IReadOnlyList<TlsProfile> BuildTlsProfiles()
    {
        return new List<TlsProfile>
        {
            new("TLS12", SslProtocols.Tls12),
            new("TLS13", SslProtocols.Tls13),
        };
    }

    /// <summary>
    /// Builds a new handler per call; the returned client owns it.
    /// </summary>
    private static HttpClient CriarHttpClientHttps(int timeoutSeconds, TlsProfile profile)
    {
        // Uses the system default proxy and limits the TLS handshake to the profile's protocols
        // only.
        var handler = new SocketsHttpHandler
        {
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = profile.Protocols
            }
        };

        // The timeout has a 5-second floor: 2 becomes 5, 30 stays 30. HTTP/1.1 is requested with
        // downgrade allowed, so HTTP/2 is never negotiated.
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds)),
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    /// <summary>
    /// Same settings as the HTTPS client, including the 5-second timeout floor and HTTP/1.1, but
    /// with no TLS options.
    /// </summary>
    private static HttpClient CriarHttpClientHttp(int timeoutSeconds)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy
        };

        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(5, timeoutSeconds)),
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    /// <summary>
    /// Decides whether a request failure moves to the next TLS profile instead of being retried.
    /// </summary>
    private static bool IsSslRelated(HttpRequestException ex)
    {
        // An AuthenticationException inside is the direct sign of a failed TLS handshake.
        if (ex.InnerException is AuthenticationException) return true;

        // .NET 9 no client-only: rastreabilidade em mensagem/inner
        var msg = ex.Message ?? string.Empty;
        // Case-insensitive substring checks: any message containing SSL, TLS, handshake or
        // certificate counts as TLS-related.
        if (msg.Contains("SSL", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("TLS", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("handshake", StringComparison.OrdinalIgnoreCase)) return true;
        if (msg.Contains("certificate", StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    // Detecta se a resposta é JSON e transforma em objeto real no log (evita string escapada)
    private static object TryParseJsonOrRaw(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // Clone detaches the element from the document, which the using disposes when this
            // method returns.
            return doc.RootElement.Clone();
        }
        catch
        {
            // Any parse failure, including an empty body, falls back to the raw text.
            return raw;
        }
    }

    // ------------------------------------------------------------
    // LOGs seguros (Postman + hash)
    // ------------------------------------------------------------
    private static string ExportPayloadJsonForPostman(DravavanControleReportExecucaoPayload payload)
    {
        // Same naming and null rules as the sent JSON but indented, so this text differs from the
        // string that is hashed.
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true // aqui sim: bonito no log pra colar no Postman
        };

        return JsonSerializer.Serialize(payload, jsonOptions);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 uppercase hexadecimal characters.
    /// </summary>
    private static string Sha256Hex(string input)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }

    private static string Trunc(string s, int max)
    {
        // Null becomes an empty string, so the log field is never null.
        if (string.IsNullOrEmpty(s)) return s ?? string.Empty;
        // Longer text keeps its first max characters plus a marker: with max 12000, a
        // 15000-character JSON logs 12000 characters followed by the marker.
        return s.Length <= max ? s : (s[..max] + "…(trunc)");
    }

    /// <summary>
    /// Logs one warning per call with identifying fields, the size and hash of the exact JSON sent,
    /// a readable truncated copy of the payload, and the attempt details passed in extra.
    /// </summary>
    private void LogPayloadForPostmanIfEnabled(
        string titulo,
        DravavanControleReportExecucaoPayload payload,
        string jsonPayloadToHash,
        object? extra = null)
    {
        // Re-serialised in indented form; the hash and byte count still come from the compact
        // string passed in, so they match the start entry.
        var json = ExportPayloadJsonForPostman(payload);

        _log.LogWarnAsync(
            titulo,
            new
            {
                payload.Identificador,
                payload.Cnpj,
                payload.Host,
                payload.Comando,
                payload.Status,
                PayloadBytes = Encoding.UTF8.GetByteCount(jsonPayloadToHash),
                PayloadSha256 = Sha256Hex(jsonPayloadToHash),
                PayloadJson = Trunc(json, MaxPostmanJsonChars),
                Extra = extra
            },
            "NotaSegura");
    }
}
