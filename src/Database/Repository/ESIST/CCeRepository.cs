/*
 * Reads and updates CCe rows through Dapper on the connection registered under the ESIST key, and
 * every command runs inside the transaction returned by the injected unit of work's
 * CurrentTransaction. With UnitOfWorkFirebird behind that interface, the first call opens the
 * connection and begins a transaction, so nothing written here is committed until the caller
 * commits the unit of work.
 */
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Domain.Models;
using AlmeRa.Domain.Queries.SQL.ESIST;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;

namespace AlmeRa.Database.Repository.ESIST;

public class CCeRepository : ICCeRepository
{
    private readonly DbConnection _connection;
    private readonly IUnitOfWorkFirebird _uow;

    /// <summary>
    /// Both dependencies come from the same ESIST key; ADO.NET requires a command's transaction to
    /// belong to the command's own connection.
    /// </summary>
    public CCeRepository(
        [FromKeyedServices("ESIST")] DbConnection connection,
        [FromKeyedServices("ESIST")] IUnitOfWorkFirebird uow)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
    }

    public IEnumerable<CCe> ListarCCePendentesDeGuardaNoPlugStorage(int limiteCartaCorrecao)
    {
        return _connection.Query<CCe>(
            CCeQueries.ListarCCePendentesDeGuardaNoPlugStorage(),
            new { limite = limiteCartaCorrecao },
            transaction: _uow.CurrentTransaction());
    }

    public void MarcarTentativaIncrementando(int id, string? erro = null)
    {
        _connection.Execute(
            CCeQueries.MarcarTentativaIncrementando(),
            new { CCE_ID = id, erro },
            transaction: _uow.CurrentTransaction());
    }

    public void AtualizarStatus(IEnumerable<int> ids, int status, string? erro = null)
    {
        // Null and empty id sets return before CurrentTransaction is called, so they never start a
        // transaction.
        if (ids is null) return;

        // Reuses the array when the caller passed one, otherwise materialises the sequence once;
        // Dapper expands the IDS array into one parameter per element.
        var idsArr = ids as int[] ?? ids.ToArray();
        if (idsArr.Length == 0) return;

        // erro null -> clear
        if (erro is null)
        {
            _connection.Execute(
                CCeQueries.AtualizarStatusSemErro(),
                new { IDS = idsArr, status },
                transaction: _uow.CurrentTransaction());
        }
        else
        {
            _connection.Execute(
                CCeQueries.AtualizarStatusComErro(),
                new { IDS = idsArr, status, erro },
                transaction: _uow.CurrentTransaction());
        }
    }
}
