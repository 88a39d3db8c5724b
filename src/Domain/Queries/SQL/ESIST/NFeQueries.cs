/*
 * SQL over NOTA for the issuing company's notes and for received ones. The two listings pick
 * production notes issued under @CNPJ in the last five years, one for authorized and one for
 * cancelled notes; the updates then mark an attempt on one ID and set the outcome for a list of
 * IDs. A received note can be looked up by its access key and inserted with a fixed origin and
 * environment.
 */
namespace AlmeRa.Domain.Queries.SQL.ESIST
{
    public class NFeQueries
    {
        public static string ListarNFeCanceladasPendentesDeGuardaNoPlugStorage()
        {
            // Also accepts status 40 (NFeOk) and allows 6 attempts, so a note stored while
            // authorized is picked again once cancelled; FILE_CAN comes back as an empty string
            // when null.
            return @"
        SELECT FIRST @LIMITE
               N.ID,
               N.FILE_XML AS XML,
               COALESCE(N.GUARDA_DOC_STATUS, 10) AS GUARDADOCSTATUS,
               COALESCE(N.GUARDA_DOC_TENTATIVAS, 0) AS GUARDADOCTENTATIVAS,
               N.GUARDA_DOC_ERRO AS GUARDADOCERRO,
               N.NUMERO,
               N.SERIE,
               COALESCE(N.FILE_CAN, '') AS XMLCANCELAMENTO,
               N.CHNFE AS CHAVEACESSO,
               N.MODELO,
               N.SITUACAO
          FROM NOTA N
         WHERE ((N.GUARDA_DOC_STATUS IN (10, 20, 30, 40)) OR (N.GUARDA_DOC_STATUS IS NULL))
           AND COALESCE(N.GUARDA_DOC_TENTATIVAS, 0) < 6
           AND N.EMISSAO >= DATEADD(-5 YEAR TO CURRENT_DATE)
           AND N.CNPJ_EMITENTE = @CNPJ
           AND N.TPAMB = 1
           AND N.ENV_REC = 'E'
           AND N.SITUACAO = 'CANCELADA'
         ORDER BY N.EMISSAO DESC, N.SERIE DESC, N.NUMERO DESC;
        ";
        }

        public static string ListarNFeEmitidasPendentesDeGuardaNoPlugStorage()
        {
            // Caps attempts at 3: a row at status 30 with 2 attempts is picked, and once marked a
            // third time the < 3 test drops it.
            return @"
        SELECT FIRST @LIMITE
               N.ID,
               N.FILE_XML AS XML,
               COALESCE(N.GUARDA_DOC_STATUS, 10) AS GUARDADOCSTATUS,
               COALESCE(N.GUARDA_DOC_TENTATIVAS, 0) AS GUARDADOCTENTATIVAS,
               N.GUARDA_DOC_ERRO AS GUARDADOCERRO,
               N.NUMERO,
               N.SERIE,
               COALESCE(N.FILE_CAN, '') AS XMLCANCELAMENTO,
               N.CHNFE AS CHAVEACESSO,
               N.MODELO,
               N.SITUACAO
          FROM NOTA N
          WHERE ((N.GUARDA_DOC_STATUS IN (10, 20, 30)) OR (N.GUARDA_DOC_STATUS IS NULL))
           AND COALESCE(N.GUARDA_DOC_TENTATIVAS, 0) < 3
           AND N.EMISSAO >= DATEADD(-5 YEAR TO CURRENT_DATE)
           AND N.CNPJ_EMITENTE = @CNPJ
           AND N.TPAMB = 1
           AND N.ENV_REC = 'E'
           AND N.SITUACAO = 'AUTORIZADA'
         ORDER BY N.EMISSAO DESC, N.SERIE DESC, N.NUMERO DESC;
        ";
        }

        public static string MarcarTentativaIncrementando()
        {
            // Also overwrites the error text with @ERRO on each attempt.
            return @"
            UPDATE NOTA
               SET GUARDA_DOC_STATUS      = 20,
                   GUARDA_DOC_TENTATIVAS  = COALESCE(GUARDA_DOC_TENTATIVAS, 0) + 1,
                   GUARDA_DOC_ERRO        = @ERRO
             WHERE ID = @ID
        ";
        }

        public static string AtualizarStatusSemErro()
        {
            return @"
            UPDATE NOTA
               SET GUARDA_DOC_STATUS = @STATUS
             WHERE ID IN @IDS
        ";
        }

        public static string AtualizarStatusComErro()
        {
            return @"
            UPDATE NOTA
               SET GUARDA_DOC_STATUS = @STATUS,
                   GUARDA_DOC_ERRO   = @ERRO
             WHERE ID IN @IDS
        ";
        }
        public static string ObterIdPorChave()
        {
            // COALESCE only covers a null ID in a matching row; a key with no row gives an empty
            // result, not 0.
            return @"
            SELECT COALESCE(ID,0) AS ID
              FROM NOTA
             WHERE CHNFE = @CHNFE
            ";
        }

        public static string InsertEntradaReturningId()
        {
            // Writes TPAMB 1, ENV_REC 'R', TPEMIS 1 and CSTAT 100 as constants and leaves the
            // storage columns unset; RETURNING gives back the new ID.
            return @"
            INSERT INTO NOTA (
              TPAMB, CNPJ_EMITENTE, ENV_REC, 
              SERIE, NUMERO, EMISSAO, CNPJ_DESTINATARIO, 
              RAZAO_DESTINATARIO, VLNOTA, 
              CHNFE, NREC, NPROT, MODELO, RAZAO_EMITENTE, FILE_XML, TPEMIS, CSTAT
            ) 
            VALUES 
              (
                1, 
                @CNPJ_EMITENTE, 
                'R', 
                @SERIE, 
                @NUMERO, 
                @EMISSAO, 
                @CNPJ_DEST, 
                @RAZAO_DEST, 
                @VLNOTA, 
                @CHNFE, 
                @NREC, 
                @NPROT, 
                @MODELO, 
                @RAZAO_EMIT,
                @XML,
                1,
                100
              )RETURNING ID;";
        }
    }
}
