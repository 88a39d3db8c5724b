/*
 * Maps NOTACCE rows, each tied to a note by NOTA_ID and ordered by sequence, with its required XML
 * and its storage status, attempts and error text.
 */
namespace AlmeRa.Domain.Models
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    [Table("NOTACCE")]
    public class CCe
    {
        [Key]
        [Column("CCE_ID")]
        public int Id { get; set; }

        [Column("NOTA_ID")] public int NotaId { get; set; }
        [Column("CCE_SEQUENCIA")] public int Sequencia { get; set; }

        [Required]
        [Column("CCE_XML")]
        public string Xml { get; set; } = string.Empty;

        /// <summary>
        /// Non-nullable here; the listing query turns a null status into 10 and null attempts into
        /// 0.
        /// </summary>
        [Column("GUARDA_DOC_STATUS")] public int GuardaDocStatus { get; set; }
        [Column("GUARDA_DOC_TENTATIVAS")] public int GuardaDocTentativas { get; set; }
        [Column("GUARDA_DOC_ERRO")] public string? GuardaDocErro { get; set; }
    }
}
