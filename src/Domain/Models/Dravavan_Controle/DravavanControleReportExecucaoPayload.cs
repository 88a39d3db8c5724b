/*
 * JSON body reporting one run of a command: company identity and ERP code, host, program version
 * and its date, UTC start and end times, an integer status, a summary, and any error with its
 * stack trace.
 */
using System;
using System.Text.Json.Serialization;

namespace AlmeRa.Domain.Models.Dravavan_Controle;

public sealed class DravavanControleReportExecucaoPayload
{
    [JsonPropertyName("cnpj")]
    public string Cnpj { get; set; }

    [JsonPropertyName("razaoSocial")]
    public string RazaoSocial { get; set; }

    [JsonPropertyName("nomeFantasia")]
    public string NomeFantasia { get; set; }

    [JsonPropertyName("erpCodigo")]
    public int ErpCodigo { get; set; }

    [JsonPropertyName("host")]
    public string Host { get; set; }

    /// <summary>
    /// Serialized as "Identificador" with a capital I, unlike the camel-case names of the other
    /// properties.
    /// </summary>
    [JsonPropertyName("Identificador")]
    public string Identificador { get; set; }

    [JsonPropertyName("versao")]
    public string Versao { get; set; }

    [JsonPropertyName("dataVersao")]
    public DateTime DataVersao { get; set; }

    [JsonPropertyName("comando")]
    public string Comando { get; set; }

    /// <summary>
    /// Nothing here converts or checks the kind of these DateTime values; the serializer writes
    /// them as given.
    /// </summary>
    [JsonPropertyName("iniciadoEmUtc")]
    public DateTime IniciadoEmUtc { get; set; }

    [JsonPropertyName("finalizadoEmUtc")]
    public DateTime FinalizadoEmUtc { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("resumo")]
    public string Resumo { get; set; }

    [JsonPropertyName("erro")]
    public string Erro { get; set; }

    [JsonPropertyName("stackTrace")]
    public string StackTrace { get; set; }
}
