/*
 * Maps rows of the VEND sales table, which the update queries address by register and sale number,
 * with the fields that track storing each receipt: status, attempts and error text.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlmeRa.Domain.Entities.CAFISIST
{
    [Table("VEND")]
    public class NFCe
    {
        [Column("ID")]
        public int Id { get; set; }

        [Column("NCAIXA")]
        public int NCaixa { get; set; }

        [Column("NVENDA")]
        public int NVenda { get; set; }

        [Column("DTVENDA")]
        public DateTime DtVenda { get; set; }

        [Column("NRCUPFISCAL")]
        public int NrCupomFiscal { get; set; }

        /// <summary>
        /// Status and attempts may be null; the listing query reads null as status 10 and 0
        /// attempts.
        /// </summary>
        [Column("C2_GUARDA_DOC_STATUS")]
        public int? GuardaDocStatus { get; set; }

        [Column("C2_GUARDA_DOC_TENTATIVAS")]
        public int? GuardaDocTentativas { get; set; }

        [Column("C2_GUARDA_DOC_ERRO")]
        public string GuardaDocErro { get; set; }

        // Não-mapeado
        [NotMapped]
        public string Xml { get; set; }
    }
}
