/*
 * Declares async NFe runs: sending authorized and cancelled notes out, and pulling incoming NFe
 * and CTe XML incrementally.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRa.Domain.Interfaces.Services.ESIST;

public interface INFeService
{
    Task EnviarNFeAutorizadasPendentesParaPlugStorageAsync(int limite, CancellationToken ct = default);
    Task EnviarNFeCanceladasPendentesParaPlugStorageAsync(int limite, CancellationToken ct = default);

    /// <summary>
    /// pageSize defaults to 30 for each incremental pull, NFe and CTe alike.
    /// </summary>
    Task ProcessarXmlEntradasNFeIncrementalAsync(int pageSize = 30, CancellationToken ct = default);

    Task ProcessarXmlEntradasCTeIncrementalAsync(int pageSize = 30, CancellationToken ct = default);
}
