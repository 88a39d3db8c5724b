/*
 * Maps rows of NOTA, which holds both issued and received notes: series, number, model, access key
 * and protocols, the parties and total, the XML for the note, its receipt and its cancellation,
 * plus the storage status, attempts and error fields that the NOTA queries read and update.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AlmeRa.Domain.Models
{
    [Table("NOTA")]
    public class NFe
    {
        [Column("ID")] public int Id { get; set; }
        /// <summary>
        /// 1 is production for AmbienteMapper, and the listing queries select only rows with 1.
        /// </summary>
        [Column("TPAMB")] public int? TpAmb { get; set;  }
        [Column("CNPJ_EMITENTE")] public string? CnpjEmitente { get; set; }
        /// <summary>
        /// Origin letter read by OrigemNotaMapper; the issued-note listings require 'E', and the
        /// insert for received notes writes 'R'.
        /// </summary>
        [Column("ENV_REC")] public string? EnvRec { get; set; }
        [Column("SERIE")] public int Serie { get; set; }
        [Column("NUMERO")] public int Numero { get; set; }
        [Column("EMISSAO")] public DateTime? Emissao { get; set; }
        [Column("CNPJ_DESTINATARIO")] public string? CnpjDestinatario { get; set; }
        [Column("RAZAO_DESTINATARIO")] public string? RazaoDestinatario { get; set; }
        [Column("VLNOTA")] public decimal? ValorNota { get; set; }
        /// <summary>
        /// The required modifier forces every object initializer to set Xml despite the empty
        /// default.
        /// </summary>
        [Column("FILE_XML")] public required string Xml { get; set; } = string.Empty;
        [Column("FILE_REC")] public string? FileRec { get; set; }
        /// <summary>
        /// The listing queries return an empty string here when FILE_CAN is null.
        /// </summary>
        [Column("FILE_CAN")] public string? XmlCancelamento { get; set; }
        [Column("CHNFE")] public string? ChaveAcesso { get; set; }
        [Column("NREC")] public string? NRec { get; set; }
        [Column("NPROT")] public string? NProt { get; set; }
        [Column("NPROTCAN")] public string? NProtCan { get; set; }
        /// <summary>
        /// Compared against 'AUTORIZADA' or 'CANCELADA' to decide which listing a note falls into.
        /// </summary>
        [Column("SITUACAO")] public string? Situacao { get; set; }
        [Column("TPEMIS")] public int? TpEmis { get; set; }
        [Column("XJUSTCONT")] public string? XJustCont { get; set; }
        [Column("XDHCONT")] public DateTime? XDhCont { get; set; }
        [Column("RAZAO_EMITENTE")] public string? RazaoEmitente { get; set; }
        [Column("EMAIL2")] public string? Email2 { get; set; }
        [Column("DTREVISADO")] public DateTime? DtRevisado { get; set; }
        [Column("IMPRESSORA")] public string? Impressora { get; set; }
        [Column("EMAIL3")] public string? Email3 { get; set; }
        [Column("USULOGIN")] public string? UsuLogin { get; set; }
        [Column("CCE_SEQUENCIA")] public int? CceSequencia { get; set; }
        [Column("CSTAT")] public int? CStat { get; set; }
        /// <summary>
        /// 65 reads as NFCe through ModeloDocumentoMapper, and anything else reads as NFe.
        /// </summary>
        [Column("MODELO")] public int Modelo { get; set; }

        [Column("NFS_NUMERO_RPS")] public int? NfsNumeroRps { get; set; }
        [Column("NFS_NUMERO_NFSE")] public int? NfsNumeroNfse { get; set; }
        [Column("NFS_CODIGO_VERIFICACAO")] public int? NfsCodigoVerificacao { get; set; }
        [Column("EMAIL_ENVIADO_QTD_ERROS")] public int? EmailEnviadoQtdErros { get; set; }

        [Column("GUARDA_DOC_STATUS")] public int GuardaDocStatus { get; set; }
        [Column("GUARDA_DOC_TENTATIVAS")] public int GuardaDocTentativas { get; set; }
        [Column("GUARDA_DOC_ERRO")] public string? GuardaDocErro { get; set; }
    }
}
