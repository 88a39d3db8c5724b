/*
 * Converts the stored environment code to Ambiente and back: only 1 is Producao, and any other
 * number is Homologacao.
 */
namespace AlmeRa.Domain.Enums
{
    public static class AmbienteMapper
    {
        public static Ambiente ToAmbiente(int dbValue)
            => dbValue switch
            {
                1 => Ambiente.Producao,
                _ => Ambiente.Homologacao
            };

        public static int ToDbValue(Ambiente ambiente)
            => (int)ambiente;
    }
}
