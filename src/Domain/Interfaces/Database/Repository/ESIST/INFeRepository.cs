/*
 * Declares NFe storage access: emitted and cancelled lists filtered by a limit and the issuer
 * CNPJ, attempt and status marking, and id lookup.
 */
using System.Collections.Generic;
using AlmeRa.Domain.Models;

namespace AlmeRa.Domain.Interfaces.Database.Repository.ESIST;

public interface INFeRepository
{
    IEnumerable<Models.NFe> ListarNFeEmitidasPendentesDeGuardaNoPlugStorage(int limiteNotas, string cnpjEmitente);
    IEnumerable<Models.NFe> ListarNFeCanceladasPendentesDeGuardaNoPlugStorage(int limiteNotas, string cnpjEmitente);
    
    void MarcarTentativaIncrementando(int id, string? erro = null);
    void AtualizarStatus(IEnumerable<int> ids, int status, string? erro = null);
    
    int ObterIdPorChave(string chnfe);
    /// <summary>
    /// Inserts a whole document and returns its new id as an int.
    /// </summary>
    int InsertEntradaDocumentoReturningId(Models.NFe doc);
}
