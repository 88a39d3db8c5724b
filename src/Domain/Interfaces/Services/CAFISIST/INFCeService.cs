/*
 * Declares one async run that sends pending NFCe records to the storage service, bounded by
 * limite.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRa.Domain.Interfaces.Services.CAFISIST;

public interface INFCeService
{
    Task EnviarNFCePendentesParaPlugStorageAsync(int limite, CancellationToken ct = default);
}
