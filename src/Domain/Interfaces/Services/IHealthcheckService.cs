/*
 * Declares one async, cancellable daily report attempt, tagged by a comando string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlmeRa.Domain.Interfaces.Services;

public interface IHealthcheckService
{
    Task TryReportDailyAsync(string comando, CancellationToken ct = default);
}
