/*
 * SQL for storing NFCe receipts from VEND: list pending rows, mark an attempt, then set the
 * outcome status, with each update addressing a sale by NVENDA and NCAIXA.
 */
namespace AlmeRa.Domain.Queries.SQL.CAFISIST
{
    public class NFCeQueries
    {
        public static string ListarNFCePendentesDeGuardaNoPlugStorage()
        {
            // Takes status 10, 20, 30 or null with fewer than 5 attempts, sold within five years,
            // with a fiscal number, model 65, an access key and transmitted flag 'S', newest
            // first; a row at status 30 with 4 attempts is picked once more and then excluded.
            return @"
        SELECT FIRST @LIMITE
               V.NCAIXA,
               V.NVENDA,
               V.DTVENDA,
               COALESCE(V.C2_GUARDA_DOC_STATUS, 10)     AS GuardaDocStatus,
               COALESCE(V.C2_GUARDA_DOC_TENTATIVAS, 0)  AS GuardaDocTentativas,
               V.C2_GUARDA_DOC_ERRO                     AS GuardaDocErro
        FROM VEND V
        WHERE ((V.C2_GUARDA_DOC_STATUS IN (10, 20, 30)) OR (V.C2_GUARDA_DOC_STATUS IS NULL))
          AND COALESCE(V.C2_GUARDA_DOC_TENTATIVAS, 0) < 5
          AND V.DTVENDA >= DATEADD(-5 YEAR TO CURRENT_DATE)
          AND COALESCE(V.NRCUPFISCAL, 0) > 0
          AND MODELO_DOC = 65
          AND CHAVE_ACESSO IS NOT NULL
          AND C2_NFCE_TRANSMITIDO = 'S'
        ORDER BY V.DTVENDA DESC, V.NVENDA DESC, V.NCAIXA DESC";
        }

        public static string MarcarTentativaIncrementando()
        {
            // Null attempts count as 0, so the first attempt stores 1.
            return @"
        UPDATE VEND
           SET C2_GUARDA_DOC_STATUS = 20,
               C2_GUARDA_DOC_TENTATIVAS = COALESCE(C2_GUARDA_DOC_TENTATIVAS, 0) + 1
         WHERE NVENDA = @NVENDA
           AND NCAIXA = @NCAIXA
        ";
        }

        public static string AtualizarStatusSemErro()
        {
            return @"
        UPDATE VEND
           SET C2_GUARDA_DOC_STATUS = @STATUS
         WHERE NVENDA = @NVENDA
           AND NCAIXA = @NCAIXA
        ";
        }

        public static string AtualizarStatusComErro()
        {
            return @"
        UPDATE VEND
           SET C2_GUARDA_DOC_STATUS = @STATUS,
               C2_GUARDA_DOC_ERRO   = @ERRO
         WHERE NVENDA = @NVENDA
           AND NCAIXA = @NCAIXA
        ";
        }
    }
}
