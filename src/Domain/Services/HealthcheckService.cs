/*
 * Sends one healthcheck report per calendar day to an external control API, gated by a stored
 * last-run date. A run reads that date, then reads the company record for its CNPJ, two names and
 * ERP code. It builds a success payload with the runtime host and version, and posts it with a
 * 20-second timeout. A positive reply leads to a short transaction on the keyed ESIST unit of work
 * that records the run; every other path only logs.
 */
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.CAFISIST;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Domain.Interfaces.Infrastructure;
using AlmeRa.Domain.Interfaces.Infrastructure.External.Dravavan_Controle;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using AlmeRa.Domain.Interfaces.Services;
using AlmeRa.Domain.Models.Dravavan_Controle;
using AlmeRa.Infrastructure.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace AlmeRa.Domain.Services;

/// <summary>
/// Reports the daily healthcheck at most once per calendar day. The date in parameter 21 is written
/// only after the API confirms the report, so any abort before that leaves the date unchanged and
/// the next run tries again. Every exception is caught and logged, so this method fails its caller
/// only when the log itself fails.
/// </summary>
public sealed class HealthcheckService : IHealthcheckService
{
    private const string IdentificadorApp = "AlmeRa";
    private const string ComandoHealthcheck = "HEALTHCHECK-DIARIO";
    /// <summary>
    /// Status sent in every payload. The report always claims success, because it is built only
    /// after the date and company checks pass.
    /// </summary>
    private const int StatusSuccess = 2;

    private const int DefaultTimeoutSeconds = 20;

    // Aponta para o parâmetro (21) que será utilizado para salvar a última data de healthcheck. A data em si é a última vez que o healthcheck foi realizado, e não a data em que o parâmetro foi atualizado.
    private const int ParametroHealthcheckId = 21;

    private readonly IParametroRepository _parametroRepository;
    private readonly ICadEmpRepository _cadEmpRepository;
    private readonly IDravavanControle _controle;
    private readonly IRuntimeContext _runtime;
    private readonly ILogHelper _log;
    private readonly IUnitOfWorkFirebird _uowEsist;

    public HealthcheckService(
        IParametroRepository parametroRepository,
        ICadEmpRepository cadEmpRepository,
        IDravavanControle controle,
        IRuntimeContext runtime,
        ILogHelper log,
        [FromKeyedServices("ESIST")] IUnitOfWorkFirebird uowEsist)
    {
        _parametroRepository = parametroRepository ?? throw new ArgumentNullException(nameof(parametroRepository));
        _cadEmpRepository = cadEmpRepository ?? throw new ArgumentNullException(nameof(cadEmpRepository));
        _controle = controle ?? throw new ArgumentNullException(nameof(controle));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _uowEsist = uowEsist ?? throw new ArgumentNullException(nameof(uowEsist));
    }

    /// <summary>
    /// comando only feeds the log entries and the payload summary text; the payload's own command
    /// field always carries the default constant. A blank value is replaced by that default.
    /// </summary>
    public async Task TryReportDailyAsync(string comando, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(comando))
            comando = ComandoHealthcheck;

        // Local date with the time zeroed. Comparing it against the stored value's Date part makes
        // the gate per local calendar day rather than per 24 hours.
        var hoje = DateTime.Today;

        try
        {
            // 1) Já rodou hoje?
            var ultimaData = _parametroRepository.ObterDataUltimoHealthcheckDravavanControleAlmeRa().Date;
            // The >= also skips the run when the stored date lies after today's local date.
            if (ultimaData >= hoje)
            {
                await _log.LogInfoAsync(
                    "Controle | Healthcheck diário ignorado (já executado hoje)",
                    new
                    {
                        Identificador = IdentificadorApp,
                        Host = _runtime.Host,
                        Versao = _runtime.Versao,
                        DataVersao = _runtime.DataVersao,
                        ParametroId = ParametroHealthcheckId,
                        UltimaData = ultimaData.ToString("yyyy-MM-dd"),
                        Hoje = hoje.ToString("yyyy-MM-dd"),
                        Comando = comando
                    },
                    modulo: "NotaSegura");

                return;
            }

            // 2) Metadados do CADEMP (sem jamais "matar" healthcheck)
            string cnpjRaw;
            string razaoSocial;
            string nomeFantasia;
            int erpCodigo;

            // All four company reads share one try, so if any fails the report is dropped for this
            // run and the unchanged date lets the next run retry.
            try
            {
                cnpjRaw = _cadEmpRepository.CNPJEmpresa();
                razaoSocial = _cadEmpRepository.RazaoSocialEmpresa();
                nomeFantasia = _cadEmpRepository.ApelidoEmpresa();
                erpCodigo = _cadEmpRepository.EmpCodEmpresa();
            }
            catch (Exception exMeta)
            {
                await _log.LogWarnAsync(
                    "Controle | Healthcheck abortado - Falha ao consultar CADEMP",
                    new
                    {
                        Identificador = IdentificadorApp,
                        Host = _runtime.Host,
                        ParametroId = ParametroHealthcheckId,
                        Exception = exMeta.Message,
                        StackTrace = exMeta.StackTrace
                    },
                    modulo: "NotaSegura");

                // IMPORTANTE: NÃO atualiza parâmetro (vai tentar de novo na próxima execução)
                return;
            }

            // Any value other than exactly 14 digits, after dropping non-digits, becomes null and
            // aborts below.
            var cnpj = NormalizeCnpjOrNull(cnpjRaw);

            // erpCodigo is not checked; only the CNPJ and the two names must be present.
            if (string.IsNullOrWhiteSpace(cnpj) || string.IsNullOrWhiteSpace(razaoSocial) || string.IsNullOrWhiteSpace(nomeFantasia))
            {
                await _log.LogWarnAsync(
                    "Controle | Healthcheck abortado - Metadados CADEMP inválidos",
                    new
                    {
                        Identificador = IdentificadorApp,
                        Host = _runtime.Host,
                        ParametroId = ParametroHealthcheckId,
                        Empresa = new
                        {
                            CnpjOriginal = cnpjRaw,
                            Cnpj = cnpj,
                            RazaoSocial = razaoSocial,
                            NomeFantasia = nomeFantasia,
                            ErpCodigo = erpCodigo
                        }
                    },
                    modulo: "NotaSegura");

                // IMPORTANTE: NÃO atualiza parâmetro
                return;
            }

            // 3) Monta payload (mantém o mesmo formato atual)
            var agora = DateTime.UtcNow;

            // Start and finish timestamps are taken at almost the same instant, so the payload
            // describes the healthcheck itself rather than timing any work. The names are trimmed
            // here, while the log entries keep the raw values.
            var payload = new DravavanControleReportExecucaoPayload
            {
                Cnpj = cnpj,
                RazaoSocial = razaoSocial.Trim(),
                NomeFantasia = nomeFantasia.Trim(),
                ErpCodigo = erpCodigo,

                Host = _runtime.Host,
                Identificador = IdentificadorApp,
                Versao = _runtime.Versao,
                DataVersao = _runtime.DataVersao,

                Comando = ComandoHealthcheck,

                IniciadoEmUtc = agora,
                FinalizadoEmUtc = DateTime.UtcNow,

                Status = StatusSuccess,
                Resumo = $"Healthcheck diário (parâmetro {ParametroHealthcheckId}). Último comando: {comando}",
                Erro = null,
                StackTrace = null
            };

            // 4) Reporta "controle" (best-effort)
            var okApi = await _controle.ReportarExecucaoAsync(
                payload: payload,
                timeoutSeconds: DefaultTimeoutSeconds,
                ct: ct);

            // okApi is logged whatever its value, before deciding whether to record the date.
            await _log.LogInfoAsync(
                "Controle | Healthcheck diário executado (tentativa)",
                new
                {
                    Identificador = IdentificadorApp,
                    Host = _runtime.Host,
                    Versao = _runtime.Versao,
                    DataVersao = _runtime.DataVersao,
                    ParametroId = ParametroHealthcheckId,
                    UltimaData = ultimaData.ToString("yyyy-MM-dd"),
                    Hoje = hoje.ToString("yyyy-MM-dd"),
                    Empresa = new { Cnpj = cnpj, RazaoSocial = razaoSocial, NomeFantasia = nomeFantasia, ErpCodigo = erpCodigo },
                    OkApi = okApi
                },
                modulo: "NotaSegura");

            // 5) Só grava o parâmetro se a API confirmou OK
            if (!okApi)
            {
                await _log.LogWarnAsync(
                    "Controle | Healthcheck diário NÃO marcado (API retornou falha)",
                    new
                    {
                        Identificador = IdentificadorApp,
                        ParametroId = ParametroHealthcheckId,
                        Data = hoje.ToString("yyyy-MM-dd")
                    },
                    modulo: "NotaSegura");

                return;
            }

            try
            {
                // BeginTransaction sits inside the try, so a failure to begin also reaches the
                // Rollback below.
                _uowEsist.BeginTransaction();
                // No date is passed, so the stored value is decided inside the repository.
                _parametroRepository.RegistrarHealthcheckDravavanControleAlmeRa();
                _uowEsist.Commit();

                await _log.LogInfoAsync(
                    "Controle | Healthcheck diário marcado (commitado) no parâmetro",
                    new
                    {
                        Identificador = IdentificadorApp,
                        ParametroId = ParametroHealthcheckId,
                        DataRegistrada = hoje.ToString("yyyy-MM-dd")
                    },
                    modulo: "NotaSegura");
                // Mensagem global
                TextPrintingHelper.SimplesMensagem("Sucesso", $"Healthcheck diário realizado com sucesso.", true);
            }
            catch (Exception exParam)
            {
                // The API has already accepted the report at this point, so with the date rolled
                // back the next run the same day may report again.
                _uowEsist.Rollback();

                await _log.LogWarnAsync(
                    "Controle | Falha ao marcar parâmetro após report OK (rollback)",
                    new
                    {
                        Identificador = IdentificadorApp,
                        ParametroId = ParametroHealthcheckId,
                        Data = hoje.ToString("yyyy-MM-dd"),
                        Exception = exParam.Message,
                        StackTrace = exParam.StackTrace
                    },
                    modulo: "NotaSegura");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation through ct is logged as a warning and swallowed. C# requires this more
            // specific clause to come before the general Exception catch.
            await _log.LogWarnAsync(
                "Controle | Healthcheck diário cancelado (best-effort)",
                new
                {
                    Identificador = IdentificadorApp,
                    Host = _runtime.Host,
                    Versao = _runtime.Versao,
                    DataVersao = _runtime.DataVersao
                },
                modulo: "NotaSegura");
        }
        catch (Exception ex)
        {
            // Any other failure, including one from the date read in step 1, is logged with its
            // stack trace and not rethrown.
            await _log.LogWarnAsync(
                "Controle | Falha no healthcheck diário (best-effort)",
                new
                {
                    Identificador = IdentificadorApp,
                    Host = _runtime.Host,
                    Versao = _runtime.Versao,
                    DataVersao = _runtime.DataVersao,
                    Exception = ex.Message,
                    StackTrace = ex.StackTrace
                },
                modulo: "NotaSegura");
        }
    }

    /// <summary>
    /// Returns the 14 digits of a CNPJ with punctuation removed, or null for blank input or any
    /// other digit count. For example, "12.345.678/0001-90" gives "12345678000190", and "1234"
    /// gives null.
    /// </summary>
    private static string? NormalizeCnpjOrNull(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var soNumeros = new string(raw.Where(char.IsDigit).ToArray());
        return soNumeros.Length == 14 ? soNumeros : null;
    }
}
