/*
 * Declares one async report of an execution payload, with a 30-second default timeout and
 * cancellation, returning a bool.
 */
using System.Threading;
using System.Threading.Tasks;
using AlmeRa.Domain.Models.Dravavan_Controle;

namespace AlmeRa.Domain.Interfaces.Infrastructure.External.Dravavan_Controle;

public interface IDravavanControle
{
    Task<bool> ReportarExecucaoAsync(DravavanControleReportExecucaoPayload payload, int timeoutSeconds = 30, CancellationToken ct = default);
}
