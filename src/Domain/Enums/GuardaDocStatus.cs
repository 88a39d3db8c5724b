/*
 * Three enumerations with explicit numeric values, so numbers stored in the database map directly
 * to members.
 */
namespace AlmeRa.Domain.Enums
{
    public enum GuardaDocStatus
    {
        Pendente = 10,
        Tentativa = 20,
        Erro = 30,

        NFeOk = 40,
        CCeOk = 50,
        CancelamentoOk = 60,
        NFCeOk = 70
    }
    public enum OrigemNota
    {
        Emitida = 69,
        Recebida = 82
    }

    public enum ModeloDocumento
    {
        NFe = 55,
        NFCe = 65,
    }
}
