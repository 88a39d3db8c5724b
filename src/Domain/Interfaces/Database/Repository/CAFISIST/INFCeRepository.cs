/*
 * Declares storage access for NFCe records awaiting upload: listing pending ones up to a limit,
 * counting attempts, setting status and fetching XML.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlmeRa.Domain.Entities.CAFISIST;

namespace AlmeRa.Domain.Interfaces.Database.Repository.CAFISIST;

public interface INFCeRepository
{
    IEnumerable<NFCe> ListarNFCePendentesDeGuardaNoPlugStorage(int limite);
    void MarcarTentativaIncrementando(int nVenda, int nCaixa);
    void AtualizarStatus(int nVenda, int nCaixa, int status, string? erro = null);
    /// <summary>
    /// dtVenda is passed alongside nVenda and nCaixa, and the result is nullable, so callers must
    /// handle a missing XML.
    /// </summary>
    Task<string?> ObterXmlNFCeAsync(DateTime dtVenda, int nVenda, int nCaixa, CancellationToken ct = default);
}
