/*
 * Holds process identity fixed at construction: version, version date, host and a constant
 * identifier.
 */
using AlmeRa.Domain.Interfaces.Infrastructure;

namespace AlmeRa.Infrastructure;

public sealed class RuntimeContext : IRuntimeContext
{
    public RuntimeContext(string versao, DateTime dataVersaoUtc, string? host = null)
    {
        Versao = versao ?? "0.0.0";
        // SpecifyKind relabels the value as UTC without converting it.
        DataVersao = DateTime.SpecifyKind(dataVersaoUtc, DateTimeKind.Utc);
        // A null, empty or blank host falls back to the machine name.
        Host = string.IsNullOrWhiteSpace(host) ? Environment.MachineName : host;
        Identificador = "MELDEVOCafisist";
    }

    public string Host { get; }
    public string Versao { get; }
    public string Identificador { get; }
    public DateTime DataVersao { get; }
}
