/*
 * Inserts a log row for notaId and returns an int; stsCod is 12 when omitted.
 */
namespace AlmeRa.Domain.Interfaces.Database.Repository.ESIST;

public interface INFeLogRepository
{
    int InserirNotaLog(int notaId, int stsCod = 12, string? complemento = null);
}
