/*
 * Turns stored storage status codes, spaced by ten, into GuardaDocStatus; 0, 10, null and any
 * unlisted code such as 35 all read as Pendente.
 */
namespace AlmeRa.Domain.Enums
{
    public static class GuardaDocMapper
    {
        public static GuardaDocStatus ToStatus(int? dbValue)
        => dbValue switch
        {
            0 => GuardaDocStatus.Pendente,
            10 => GuardaDocStatus.Pendente,
            20 => GuardaDocStatus.Tentativa,
            30 => GuardaDocStatus.Erro,
            40 => GuardaDocStatus.NFeOk,
            50 => GuardaDocStatus.CCeOk,
            60 => GuardaDocStatus.CancelamentoOk,
            70 => GuardaDocStatus.NFCeOk,
            _ => GuardaDocStatus.Pendente
        };

        /// <summary>
        /// The reverse is a plain cast of the enum value, not a lookup in the table above.
        /// </summary>
        public static int ToDbValue(GuardaDocStatus status)
            => (int)status;
    }
}
