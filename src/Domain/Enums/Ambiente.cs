/*
 * The explicit values 1 and 2 let stored numbers map straight to members.
 */
namespace AlmeRa.Domain.Enums
{
    public enum Ambiente
    {
        Producao = 1,
        Homologacao = 2
    }
}
