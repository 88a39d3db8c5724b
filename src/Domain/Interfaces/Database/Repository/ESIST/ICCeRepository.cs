/*
 * Declares access to CCe records pending upload: listing up to a limit, per-id attempt marking
 * with an optional error, and batch status updates.
 */
using System.Collections.Generic;
using AlmeRa.Domain.Models;

namespace AlmeRa.Domain.Interfaces.Database.Repository.ESIST;

public interface ICCeRepository
{
    IEnumerable<Models.CCe> ListarCCePendentesDeGuardaNoPlugStorage(int limiteCartaCorrecao);
    void MarcarTentativaIncrementando(int id, string? erro = null);
    void AtualizarStatus(IEnumerable<int> ids, int status, string? erro = null);
}
