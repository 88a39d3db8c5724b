/*
 * Inserts one log row per call for a note id through Dapper and returns the sequence value the
 * insert query yields, inside the unit of work's current transaction.
 */
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Domain.Queries.SQL.ESIST;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;

namespace AlmeRa.Database.Repository.ESIST;

internal class NFeLogRepository : INFeLogRepository
{
    private readonly DbConnection _connection;
    private readonly IUnitOfWorkFirebird _uow;

    public NFeLogRepository(
        [FromKeyedServices("ESIST")] DbConnection connection,
        [FromKeyedServices("ESIST")] IUnitOfWorkFirebird uow)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
    }

    public int InserirNotaLog(int notaId, int stsCod = 12, string? complemento = null)
    {
        // QuerySingle throws unless the query returns exactly one row; the complement is cut to
        // 255 characters before binding.
        return _connection.QuerySingle<int>(
            NFeLogQueries.InsertNotaLogReturningSeq(),
            new { NOTA_ID = notaId, STSCOD = stsCod, COMPLEMENTO = Trunc(complemento, 255) },
            transaction: _uow.CurrentTransaction());
    }

    private static string? Trunc(string? s, int max)
    {
        // Null and empty pass through unchanged, so a null complement stays null; a 300-character
        // text keeps its first 255.
        if (string.IsNullOrEmpty(s)) return s;
        return s.Length <= max ? s : s.Substring(0, max);
    }
}
