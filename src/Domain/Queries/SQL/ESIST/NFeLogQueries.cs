/*
 * Inserts one NOTALOG entry for a note with a status code and complement text, and returns the SEQ
 * value the database assigns.
 */
namespace AlmeRa.Domain.Queries.SQL.ESIST
{
    public class NFeLogQueries
    {
        public static string InsertNotaLogReturningSeq()
        {
            return @"
            INSERT INTO NOTALOG (
              NOTA_ID,
              STSCOD,
              COMPLEMENTO
            ) VALUES (
              @NOTA_ID,
              @STSCOD,
              @COMPLEMENTO
            )
            RETURNING SEQ;";
        }
    }
}
