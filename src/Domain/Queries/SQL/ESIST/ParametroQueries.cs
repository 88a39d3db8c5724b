/*
 * Reads and writes date values kept in PARAMETRO: a start date in a row chosen by @ID, and a
 * health-check date fixed in row 21.
 */
namespace AlmeRa.Domain.Queries.SQL.ESIST
{
    public class ParametroQueries
    {
        public static string ObterDataInicialParaBaixaXML()
        {
            // A null VALOR yields yesterday; a missing row yields no result at all.
            return @"
        SELECT
            COALESCE(VALOR, CURRENT_DATE - 1) AS DATA_INICIAL
        FROM PARAMETRO
        WHERE ID = @ID";
        }

        public static string AtualizarDataInicialParaBaixarXMLPorId()
        {
            return @"
        UPDATE PARAMETRO
        SET VALOR = @DATA
        WHERE ID = @ID";
        }

        public static string ObterSqlDataUltimoHealthcheckDravavanControleAlmeRa()
        {
            return @"SELECT COALESCE(VALOR, CURRENT_DATE - 1)
                FROM PARAMETRO
               WHERE ID = 21;";
        }

        public static string ObterSqlRegistrarHealthcheckDravavanControleAlmeRa()
        {
            // Stores today's date, with no time part.
            return @"UPDATE PARAMETRO
                 SET VALOR = CURRENT_DATE
               WHERE ID = 21;";
        }
    }
}
