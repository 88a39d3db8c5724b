using System.Text.Encodings.Web;
using System.Text.Json;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;

namespace AlmeRa.Infrastructure.Helpers;

/// <summary>
/// Writes one line per call (time, level, module, title, content as JSON) to a file per level and
/// day in the Logs folder beside the program: info_yyyyMMdd.log, warn_yyyyMMdd.log and
/// erro_yyyyMMdd.log. Calls that are not awaited are safe: each write is done before returning.
/// </summary>
public sealed class LogHelper : ILogHelper
{
    private static readonly object Trava = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public Task LogInfoAsync(string titulo, object conteudo, string modulo = "NotaSegura") => Registrar("info", titulo, conteudo, modulo);

    public Task LogWarnAsync(string titulo, object conteudo, string modulo = "NotaSegura") => Registrar("warn", titulo, conteudo, modulo);

    public Task LogErrorAsync(string titulo, object conteudo, string modulo = "NotaSegura") => Registrar("erro", titulo, conteudo, modulo);

    private static Task Registrar(string nivel, string titulo, object conteudo, string modulo)
    {
        try
        {
            var agora = DateTime.Now;
            var linha = $"{agora:yyyy-MM-dd HH:mm:ss.fff} | {nivel.ToUpperInvariant()} | {modulo} | {titulo} | {JsonSerializer.Serialize(conteudo, JsonOptions)}";
            var pasta = Path.Combine(AppContext.BaseDirectory, "Logs");

            lock (Trava)
            {
                Directory.CreateDirectory(pasta);
                File.AppendAllText(Path.Combine(pasta, $"{nivel}_{agora:yyyyMMdd}.log"), linha + Environment.NewLine);
            }

            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }
}
