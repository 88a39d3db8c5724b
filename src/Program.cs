/*
 * Console entry point that builds the dependency container, runs a daily healthcheck that cannot
 * fail the run, and sends the first command-line argument to one upload or download pipeline. The
 * command is trimmed and upper-cased, so matching ignores case; no argument or a help word prints
 * the guide. Each pipeline call goes through SafeRunAsync, so its exceptions reach the catch
 * blocks in Main. Those blocks map outcomes to exit codes: 0 for a completed command or help, 1
 * for an unknown command, 3 for cancellation and 99 for any other exception. Logging goes through
 * a static log helper whose failures are swallowed.
 */
using AlmeRa.CrossCutting;
using AlmeRa.Domain.Interfaces.Infrastructure;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using AlmeRa.Domain.Interfaces.Services;
using AlmeRa.Domain.Interfaces.Services.CAFISIST;
using AlmeRa.Domain.Interfaces.Services.ESIST;
using AlmeRa.Infrastructure;
using AlmeRa.Infrastructure.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;

namespace AlmeRa
{
    internal sealed class Program
    {
        /// <summary>
        /// Set once by ConfiguraInjecaoDependencia. It holds default! until then, so reading it
        /// earlier gives null.
        /// </summary>
        internal static ServiceProvider ServiceLocator { get; private set; } = default!;
        /// <summary>
        /// Resolved with GetService and the null-forgiving operator, so it can still be null. The
        /// Log*SafeAsync helpers check for that before use.
        /// </summary>
        internal static ILogHelper LogHelper { get; private set; } = default!;

        private static async Task<int> Main(string[] args)
        {
            string Versao = "1.3.0";
            // Parsed with an explicit pattern and the invariant culture, so the result does not
            // depend on the machine culture.
            DateTime DataVersao = DateTime.ParseExact("24/02/2026", "dd/MM/yyyy", CultureInfo.InvariantCulture);

            TextPrintingHelper.Inicio($"{Versao} | {DataVersao:dd/MM/yyyy}");

            ServiceProvider serviceProvider = ConfiguraInjecaoDependencia(Versao, DataVersao);

            // GetService returns null for an unregistered service instead of throwing. Ensure
            // checks only the services the chosen command needs, so a missing one fails just that
            // command.
            INFeService? nfeService = serviceProvider.GetService<INFeService>();
            ICCeService? cceService = serviceProvider.GetService<ICCeService>();
            INFCeService? nfceService = serviceProvider.GetService<INFCeService>();
            IHealthcheckService? healthcheckService = serviceProvider.GetService<IHealthcheckService>();

            bool hasArgs = args is { Length: > 0 };
            // Only the first argument selects the command; any others are only logged. A null
            // first element becomes an empty string.
            string command = hasArgs ? (args[0]?.Trim() ?? string.Empty) : string.Empty;

            // Healthcheck diário (best-effort) - não deve impedir o app inteiro.
            await TryExecutarHealthcheckDiarioAsync(healthcheckService, command);

            // Exceptions from the pipelines and from Ensure land in the catch blocks below, which
            // print, log, call Encerrar and set the exit code.
            try
            {
                if (!hasArgs)
                {
                    TextPrintingHelper.SimplesMensagem("Sem argumentos", "Nenhum argumento identificado. Exibindo HELP.", true);
                    await LogInfoSafeAsync("Execução sem argumentos", new { command = "HELP (auto)", args });
                    ShowHelp(noArgs: true);
                    Encerrar();
                    return 0;
                }

                // Upper-casing with the invariant culture lets "enviar-nfce-emitidas" or "--help"
                // match the literals below whatever the machine culture.
                string comandoUpper = command.ToUpperInvariant();
                if (comandoUpper is "HELP" or "/?" or "-H" or "--HELP")
                {
                    await LogInfoSafeAsync("HELP solicitado", new { command, args });
                    ShowHelp(noArgs: false);
                    Encerrar();
                    return 0;
                }

                switch (comandoUpper)
                {
                    // The three steps run in order with a batch of 100 each. SafeRunAsync does not
                    // catch, so a failure in one step skips the rest and ends with exit code 99.
                    case "ENVIAR-NFE-EMITIDAS":
                        Ensure(nfeService, nameof(INFeService));
                        Ensure(cceService, nameof(ICCeService));
                        await LogInfoSafeAsync("Iniciando ENVIAR-NFE-EMITIDAS", new { command, limit = 100, args });
                        TextPrintingHelper.SimplesMensagem("Execução", "NF-e autorizadas", true);
                        await SafeRunAsync(() => nfeService!.EnviarNFeAutorizadasPendentesParaPlugStorageAsync(100));
                        TextPrintingHelper.SimplesMensagem("Execução", "NF-e canceladas", true);
                        await SafeRunAsync(() => nfeService!.EnviarNFeCanceladasPendentesParaPlugStorageAsync(100));
                        TextPrintingHelper.SimplesMensagem("Execução", "CCe pendentes", true);
                        await SafeRunAsync(() => cceService!.EnviarCCePendentesParaPlugStorageAsync(100));
                        break;

                    case "ENVIAR-NFCE-EMITIDAS":
                    // Accepted as a second spelling of the same command and runs the same branch.
                    case "ENIVAR-NFCE-EMITIDAS":
                        Ensure(nfceService, nameof(INFCeService));
                        await LogInfoSafeAsync("Iniciando ENVIAR-NFCE-EMITIDAS", new { command, limit = 100, args });
                        TextPrintingHelper.SimplesMensagem("Execução", "NFC-e pendentes", true);
                        await SafeRunAsync(() => nfceService!.EnviarNFCePendentesParaPlugStorageAsync(100));
                        break;

                    // 30 is passed as the page size to the incremental download; the CT-e branch
                    // below uses the same value.
                    case "BAIXAR-NFE-DESTINADAS":
                        Ensure(nfeService, nameof(INFeService));
                        await LogInfoSafeAsync("Iniciando BAIXAR-NFE-DESTINADAS", new { command, page = 30, args });
                        TextPrintingHelper.SimplesMensagem("Execução", "Baixa de NF-e destinadas (incremental)", true);
                        await SafeRunAsync(() => nfeService!.ProcessarXmlEntradasNFeIncrementalAsync(30));
                        break;

                    case "BAIXAR-CTE-DESTINADAS":
                        Ensure(nfeService, nameof(INFeService));
                        await LogInfoSafeAsync("Iniciando BAIXAR-CTE-DESTINADAS", new { command, page = 30, args });
                        TextPrintingHelper.SimplesMensagem("Execução", "Baixa de CT-e destinadas (incremental)", true);
                        await SafeRunAsync(() => nfeService!.ProcessarXmlEntradasCTeIncrementalAsync(30));
                        break;

                    // An unrecognized command prints the guide and returns 1, unlike an explicit
                    // HELP, which returns 0.
                    default:
                        TextPrintingHelper.SimplesMensagem("Argumento não reconhecido", $"Comando '{command}' não identificado. Consulte HELP para ver as opções disponíveis.", false);
                        await LogWarnSafeAsync("Comando não reconhecido", new { command, args });
                        ShowHelp(noArgs: false);
                        Encerrar();
                        return 1;
                }

                Encerrar();
                return 0;
            }
            catch (OperationCanceledException ct)
            {
                // C# requires this more specific catch to come before the Exception catch.
                // Cancellation is logged as a warning and gives exit code 3.
                await LogWarnSafeAsync("Operação cancelada", new { command, ex = ct.GetType().FullName, message = ct.Message, stack = ct.StackTrace });
                TextPrintingHelper.SimplesMensagem("Cancelado", "Operação interrompida por solicitação.", true);
                Encerrar();
                return 3;
            }
            catch (Exception ex)
            {
                // Any other exception, including the InvalidOperationException from Ensure, is
                // logged with type, message and stack, and returns 99.
                await LogErrorSafeAsync("Falha não tratada em Program.Main", new { command, args, ex = ex.GetType().FullName, message = ex.Message, stack = ex.StackTrace });
                TextPrintingHelper.SimplesMensagem("Falha não tratada", ex.Message, false);
                Encerrar();
                return 99;
            }
        }

        /// <summary>
        /// Configura a injeção de dependências do aplicativo.
        /// </summary>
        private static ServiceProvider ConfiguraInjecaoDependencia(string versao, DateTime dataVersao)
        {
            ServiceCollection serviceCollection = new();

            // Contexto de versão/host (injetável)
            // Observação: mantém compatibilidade com dataVersao local gerado no Program.
            DateTime dataVersaoUtc = DateTime.SpecifyKind(dataVersao, DateTimeKind.Local).ToUniversalTime();
            // The version date is treated as local time and converted with the machine's time
            // zone, so midnight at UTC-3 becomes 03:00 UTC. The context also carries the machine
            // name.
            serviceCollection.AddSingleton<IRuntimeContext>(new RuntimeContext(versao, dataVersaoUtc, Environment.MachineName));

            // Serviços/repos via módulos existentes
            ConfigureService.Config(serviceCollection);
            ConfigureRepository.Config(serviceCollection);

            // The provider is built once and kept in ServiceLocator. LogHelper is resolved right
            // after, so it is ready before Main's first log call.
            ServiceLocator = serviceCollection.BuildServiceProvider();
            LogHelper = ServiceLocator.GetService<ILogHelper>()!;

            return ServiceLocator;
        }

        /// <summary>
        /// Exibe o guia de comando do aplicativo.
        /// </summary>
        private static void ShowHelp(bool noArgs)
        {
            // noArgs only changes the header line; the guide text is the same for both callers.
            string cabecalho = noArgs
                ? "Nenhum argumento foi informado. Para execução correta, utilize um dos comandos abaixo:"
                : "Guia de comandos suportados:";

            string guia =
@"Comandos:

  ENVIAR-NFE-EMITIDAS
      Pipeline de saída (ESIST/CAFISIST → PlugStorage/Nota Segura) para NF-e (55).
      Executa, em sequência:
          • EnviarNFeAutorizadasPendentesParaPlugStorageAsync
          • EnviarNFeCanceladasPendentesParaPlugStorageAsync
          • EnviarCCePendentesParaPlugStorageAsync

  ENVIAR-NFCE-EMITIDAS
      Pipeline de saída para NFC-e (65) pendentes → PlugStorage/Nota Segura.
      Executa:
          • EnviarNFCePendentesParaPlugStorageAsync
      Aliases aceitos:
          • ENIVAR-NFCE-EMITIDAS (legado)

  BAIXAR-NFE-DESTINADAS
      Pipeline de entrada (destinadas) NF-e (55) com checkpoint + paginação diária.
      Executa:
          • ProcessarXmlEntradasNFeIncrementalAsync

  BAIXAR-CTE-DESTINADAS
      Pipeline de entrada (destinadas) CT-e (57) com checkpoint + paginação diária.
      Executa:
          • ProcessarXmlEntradasCTeIncrementalAsync

Uso:
  AlmeRa.exe ENVIAR-NFE-EMITIDAS
  AlmeRa.exe ENVIAR-NFCE-EMITIDAS
  AlmeRa.exe BAIXAR-NFE-DESTINADAS
  AlmeRa.exe BAIXAR-CTE-DESTINADAS
  AlmeRa.exe HELP | /? | -h | --help

Padrões operacionais:
  • Lote padrão (saída): limit=100 (interno).
  • Page size padrão (entradas): 30 (interno).
  • Checkpoint: avança apenas após concluir o dia (D+1).
  • Logs e UX: TextPrintingHelper (status, resumo e encerramento).

Padrões de observabilidade:
  • RuntimeContext injeta Versao, DataVersaoUtc e Host.
  • Healthcheck diário reportado na Dravavan-Controle (best-effort, gateado pelo service).";

            TextPrintingHelper.SimplesMensagemHelp(cabecalho, guia);
            // Blocks for five seconds after printing. With Encerrar's three seconds, every help
            // path takes at least eight seconds before the process exits.
            Thread.Sleep(5000);
        }

        // =======================================================================
        // Segurança operacional (sem acoplamento a Step/Runner)
        // =======================================================================

        private static async Task SafeRunAsync(Func<Task> actionAsync)
        {
            // Se lançar, deixa cair no catch geral do Main.
            await actionAsync();
        }

        /// <summary>
        /// Task.Yield makes the method hand an incomplete task back to its caller before the
        /// synchronous action runs. Exceptions from the action come out through that task.
        /// </summary>
        private static async Task SafeRunAsync(Action action)
        {
            await Task.Yield();
            action();
        }

        /// <summary>
        /// Runs before Main's try block, so it is outside the exit-code handling. A null service is
        /// skipped and every exception is swallowed. It gets the trimmed command, empty when no
        /// argument was given, and CancellationToken.None.
        /// </summary>
        private static async Task TryExecutarHealthcheckDiarioAsync(IHealthcheckService? healthcheck, string comando)
        {
            if (healthcheck is null)
                return;

            try
            {
                await healthcheck.TryReportDailyAsync(comando, CancellationToken.None);
            }
            catch
            {
                // best-effort: nunca derruba o app
            }
        }

        /// <summary>
        /// Exceptions of the log call, thrown at once or through its task, are swallowed.
        /// </summary>
        private static async Task LogInfoSafeAsync(string titulo, object conteudo)
        {
            if (LogHelper is null)
                return;

            try
            {
                await LogHelper.LogInfoAsync(titulo, conteudo, "NotaSegura");
            }
            catch
            {
                // best-effort: o log nunca derruba o app
            }
        }

        /// <summary>
        /// Same null guard and swallowing as LogInfoSafeAsync, at warning level.
        /// </summary>
        private static async Task LogWarnSafeAsync(string titulo, object conteudo)
        {
            if (LogHelper is null)
                return;

            try
            {
                await LogHelper.LogWarnAsync(titulo, conteudo, "NotaSegura");
            }
            catch
            {
                // best-effort: o log nunca derruba o app
            }
        }

        /// <summary>
        /// Same pattern at error level. Main's general catch uses it, so a failing log cannot
        /// change that path's exit code of 99.
        /// </summary>
        private static async Task LogErrorSafeAsync(string titulo, object conteudo)
        {
            if (LogHelper is null)
                return;

            try
            {
                await LogHelper.LogErrorAsync(titulo, conteudo, "NotaSegura");
            }
            catch
            {
                // best-effort: o log nunca derruba o app
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for a missing service. Main's general catch turns it
        /// into exit code 99 before any pipeline work starts.
        /// </summary>
        private static void Ensure(object? svc, string name)
        {
            if (svc == null)
                throw new InvalidOperationException($"Serviço {name} não disponível via DI.");
        }

        /// <summary>
        /// Prints the closing banner and blocks for three seconds. Every return inside Main's try
        /// and catch blocks calls it first.
        /// </summary>
        private static void Encerrar()
        {
            TextPrintingHelper.Encerramento(true);
            Thread.Sleep(3000);
        }
    }
}
