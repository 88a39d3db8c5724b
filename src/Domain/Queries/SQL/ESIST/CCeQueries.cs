/*
 * SQL for storing NOTACCE entries: list pending ones, mark an attempt on one CCE_ID, then set the
 * outcome for a list of IDs.
 */
namespace AlmeRa.Domain.Queries.SQL.ESIST
{
    public class CCeQueries
    {
        public static string ListarCCePendentesDeGuardaNoPlugStorage()
        {
            // Allows up to 10 attempts, double the NFCe cap, with statuses 10, 20, 30 or null; the
            // highest note ID comes first, then the highest sequence.
            return @"
        SELECT FIRST @LIMITE
           CC.CCE_ID AS ID,
           CC.NOTA_ID AS NOTAID,
           CC.CCE_SEQUENCIA AS SEQUENCIA,
           CC.CCE_XML AS XML,
           COALESCE(CC.GUARDA_DOC_STATUS, 10) AS GUARDADOCSTATUS,
           COALESCE(CC.GUARDA_DOC_TENTATIVAS, 0) AS GUARDADOCTENTATIVAS,
           CC.GUARDA_DOC_ERRO AS GUARDADOCERRO
        FROM NOTACCE CC
        WHERE ((CC.GUARDA_DOC_STATUS IN (10, 20, 30)) OR (CC.GUARDA_DOC_STATUS IS NULL))
            AND COALESCE(CC.GUARDA_DOC_TENTATIVAS, 0) < 10
        ORDER BY CC.NOTA_ID DESC, CC.CCE_SEQUENCIA DESC
        ";
        }

        public static string MarcarTentativaIncrementando()
        {
            // Besides setting status 20 and adding one attempt, it overwrites the error text with
            // @ERRO each time.
            return @"
            UPDATE NOTACCE
               SET GUARDA_DOC_STATUS      = 20,
                   GUARDA_DOC_TENTATIVAS  = COALESCE(GUARDA_DOC_TENTATIVAS, 0) + 1,
                   GUARDA_DOC_ERRO        = @ERRO
             WHERE CCE_ID = @CCE_ID
        ";
        }

        public static string AtualizarStatusSemErro()
        {
            // Changes only the status; attempts and any earlier error text stay as they are.
            return @"
            UPDATE NOTACCE
               SET GUARDA_DOC_STATUS = @STATUS
             WHERE CCE_ID IN @IDS
        ";
        }

        public static string AtualizarStatusComErro()
        {
            return @"
            UPDATE NOTACCE
               SET GUARDA_DOC_STATUS = @STATUS,
                   GUARDA_DOC_ERRO   = @ERRO
             WHERE CCE_ID IN @IDS
        ";
        }
    }
}
