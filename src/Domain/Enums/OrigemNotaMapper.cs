/*
 * Converts a note's one-letter origin code to OrigemNota and back; only R, in either case, means
 * Recebida, and null, blank or any other letter means Emitida.
 */
namespace AlmeRa.Domain.Enums
{
    public static class OrigemNotaMapper
    {
        public static OrigemNota ToOrigem(string? dbValue)
        {
            if (string.IsNullOrWhiteSpace(dbValue))
                return OrigemNota.Emitida;

            // Spaces are trimmed and only the first character counts, so " rx" reads as Recebida.
            char c = char.ToUpperInvariant(dbValue.Trim()[0]);
            return c == 'R' ? OrigemNota.Recebida : OrigemNota.Emitida;
        }
        public static OrigemNota ToOrigem(char dbValue)
        {
            char c = char.ToUpperInvariant(dbValue);
            return c == 'R' ? OrigemNota.Recebida : OrigemNota.Emitida;
        }

        public static char ToDbValue(OrigemNota origem)
        {
            return origem switch
            {
                OrigemNota.Recebida => 'R',
                _ => 'E'
            };
        }
    }
}
