/*
 * Declares one async run that sends pending CCe records to the storage service, bounded by limite.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRa.Domain.Interfaces.Services.ESIST;

public interface ICCeService
{
    Task EnviarCCePendentesParaPlugStorageAsync(int limite, CancellationToken ct = default);
}
