/*
 * Declares async calls to a remote storage service, each taking a base URL and credentials: upload
 * an XML by document type, page through entry keys, and download one entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlmeRa.Domain.Contracts;

namespace AlmeRa.Domain.Interfaces.Infrastructure.External.PlugStorage;

public interface IPlugStorage
{
    Task<PlugStorageResult> EnviarXmlAsync(string baseUrl, string email, string senha, string xml, string tipoDocumento, CancellationToken ct = default);

    /// <summary>
    /// lastId is nullable, so a first call can omit it; the date range, modelo and limit bound each
    /// page.
    /// </summary>
    Task<PlugInvoicesKeysResponse> ListarChavesEntradasAsync(
        string baseUrl,
        string email,
        string senha,
        DateTime dataInicial,
        DateTime dataFinal,
        string modelo,
        int limit,
        string? lastId,
        CancellationToken ct = default);

    /// <summary>
    /// Fetches one entry by invoiceKey, returning the same result type as an upload.
    /// </summary>
    Task<PlugStorageResult> BaixarXmlEntradaAsync(
        string baseUrl,
        string email,
        string senha,
        string invoiceKey,
        CancellationToken ct = default);
}
