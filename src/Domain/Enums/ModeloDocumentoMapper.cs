/*
 * Maps the stored document model number to ModeloDocumento and back; 65 reads as NFCe, and every
 * other number reads as NFe.
 */
namespace AlmeRa.Domain.Enums
{
    public static class ModeloDocumentoMapper
    {
        public static ModeloDocumento ToModelo(int dbValue)
        {
            return dbValue switch
            {
                65 => ModeloDocumento.NFCe,
                _ => ModeloDocumento.NFe
            };
        }

        public static int ToDbValue(ModeloDocumento modelo)
        {
            return (int)modelo;
        }
    }
}
