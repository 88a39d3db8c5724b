/*
 * Uploads pending NFC-e coupon XMLs to a remote storage API and records each outcome back in the
 * database. The public method first reads and validates the API settings from an ini file, so bad
 * settings fail the run before any database work. It then takes up to a given number of pending
 * coupons and handles them one at a time. For each coupon it commits an attempt increment, loads
 * the XML, uploads it and commits an OK or error status, each write in its own transaction on the
 * shared unit of work. Results go into success and failure lists and are written as one summary
 * log at the end.
 */
using AlmeRa.Domain.Contracts;
using AlmeRa.Domain.Entities.CAFISIST;
using AlmeRa.Domain.Enums;
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.CAFISIST;
using AlmeRa.Domain.Interfaces.Infrastructure.External.PlugStorage;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using AlmeRa.Domain.Interfaces.Services.CAFISIST;
using AlmeRa.Infrastructure.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace AlmeRa.Domain.Services
{
    public class NFCeService : INFCeService
    {
        private readonly INFCeRepository _nfceRepository;
        private readonly IPlugStorage _plugStorageClient;
        private readonly ILogHelper _logHelper;
        private readonly IFileHelper _fileHelper;
        /// <summary>
        /// Unit of work resolved under the key "CAFISIST". Every database write in this class is
        /// bracketed by its BeginTransaction and then Commit or Rollback, so only one transaction
        /// is open at a time.
        /// </summary>
        private readonly IUnitOfWorkFirebird _uowCafisist;

        /// <summary>
        /// Every dependency is required. A null argument throws ArgumentNullException at
        /// construction instead of failing later in the middle of a run.
        /// </summary>
        public NFCeService(
            INFCeRepository nfceRepository,
            IPlugStorage plugClient,
            ILogHelper log,
            IFileHelper fileHelper,
            [FromKeyedServices("CAFISIST")] IUnitOfWorkFirebird uowCafisist)
        {
            _nfceRepository = nfceRepository ?? throw new ArgumentNullException(nameof(nfceRepository));
            _plugStorageClient = plugClient ?? throw new ArgumentNullException(nameof(plugClient));
            _logHelper = log ?? throw new ArgumentNullException(nameof(log));
            _fileHelper = fileHelper ?? throw new ArgumentNullException(nameof(fileHelper));
            _uowCafisist = uowCafisist ?? throw new ArgumentNullException(nameof(uowCafisist));
        }

        /// <summary>
        /// limite caps how many pending coupons are read in this run. The token is passed to the
        /// XML fetch and the upload, so a cancellation stops the loop with earlier coupons already
        /// committed.
        /// </summary>
        public async Task EnviarNFCePendentesParaPlugStorageAsync(int limite, CancellationToken ct = default)
        {
            // Runs before the repository is touched, so an invalid configuration throws
            // InvalidOperationException with no attempt counters changed.
            var (baseUrl, email, senha, cnpj) = await ReadAndValidatePlugStorageConfigAsync(ct);

            // ToList runs the query once, so Count and the loop see the same coupons.
            List<NFCe> cupons = _nfceRepository.ListarNFCePendentesDeGuardaNoPlugStorage(limite).ToList();

            // An empty batch prints a notice, logs the limit and returns without writing the
            // summary log.
            if (cupons.Count == 0)
            {
                TextPrintingHelper.SimplesMensagemAtencao("Atenção", "Nenhuma nota fiscal de consumidor elegível para guarda.");
                await _logHelper.LogInfoAsync("NFCeService - Nenhum nota fiscal de consumidor elegível", new { limite }, "NotaSegura");
                return;
            }

            List<(int NVenda, int NCaixa)> sucesso = new();
            List<(int NVenda, int NCaixa, string Erro)> falhas = new();

            foreach (NFCe c in cupons)
            {
                // Checked at the top of each iteration, before the attempt for the next coupon is
                // marked.
                ct.ThrowIfCancellationRequested();

                // The attempt increment is committed on its own before the XML is read or sent, so
                // it stays counted even when a later step fails.
                _uowCafisist.BeginTransaction();

                try
                {
                    _nfceRepository.MarcarTentativaIncrementando(c.NVenda, c.NCaixa);
                    _uowCafisist.Commit();
                }
                catch (Exception exTentativa)
                {
                    _uowCafisist.Rollback();

                    await _logHelper.LogErrorAsync(
                        "UoW - Falha ao marcar tentativas (NFCe)",
                        new { c.NVenda, c.NCaixa, c.DtVenda, exTentativa.Message },
                        "NotaSegura");

                    TextPrintingHelper.SimplesMensagem("Erro", "Falha ao marcar tentativa - Consulte o log de erro para mais detalhes.", false);
                    // A failed attempt mark is rethrown, unlike the later per-coupon failures. The
                    // run ends here, the remaining coupons are left untouched and no summary log
                    // is written.
                    throw;
                }

                string? xml = null;

                // Fetch errors are logged and swallowed. xml stays null and the coupon takes the
                // not-found path below.
                try
                {
                    xml = await _nfceRepository.ObterXmlNFCeAsync(c.DtVenda, c.NVenda, c.NCaixa, ct);
                }
                catch (Exception exBusca)
                {
                    await _logHelper.LogErrorAsync(
                        "NFCeService - Falha ao obter XML do DBARQUIVOS",
                        new { c.NVenda, c.NCaixa, c.DtVenda, exBusca.Message },
                        "NotaSegura");
                }

                // Both a missing XML and a whitespace-only XML end here. The error status is saved
                // through PersistirErroAsync, the coupon is counted as a failure and no upload is
                // made.
                if (string.IsNullOrWhiteSpace(xml))
                {
                    string motivo = "XML da nota fiscal de consumidor não localizado no DBARQUIVOS.";
                    await PersistirErroAsync(c, motivo);

                    falhas.Add((c.NVenda, c.NCaixa, motivo));

                    TextPrintingHelper.SimplesMensagem(
                        "Erro",
                        $"XML da nota fiscal de consumidor não localizado. Venda:{c.NVenda} | Caixa:{c.NCaixa}",
                        false);

                    continue;
                }

                // The upload runs outside any transaction, so no database transaction is held open
                // during the network call. An exception from this call is not caught in this
                // method and ends the run.
                PlugStorageResult r = await _plugStorageClient.EnviarXmlAsync(baseUrl, email, senha, xml, "NFCe", ct);

                _uowCafisist.BeginTransaction();

                try
                {
                    if (r.Success)
                    {
                        _nfceRepository.AtualizarStatus(c.NVenda, c.NCaixa, GuardaDocMapper.ToDbValue(GuardaDocStatus.NFCeOk), null);

                        TextPrintingHelper.SimplesMensagem(
                            "Sucesso",
                            $"Upload NFC-e realizado. Venda:{c.NVenda} | Caixa:{c.NCaixa}",
                            true);
                    }
                    else
                    {
                        // A failed result with no message still stores a non-null error text.
                        string erro = r.Message ?? "Erro não informado pela API.";

                        _nfceRepository.AtualizarStatus(c.NVenda, c.NCaixa, GuardaDocMapper.ToDbValue(GuardaDocStatus.Erro), erro);
                        falhas.Add((c.NVenda, c.NCaixa, erro));

                        TextPrintingHelper.SimplesMensagem(
                            "Erro",
                            $"Falha na guarda NFC-e. Venda:{c.NVenda} | Caixa:{c.NCaixa}",
                            false);
                    }

                    _uowCafisist.Commit();

                    // A success is recorded only after the commit, so a coupon whose OK status
                    // could not be saved is reported in falhas and not in sucesso.
                    if (r.Success)
                        sucesso.Add((c.NVenda, c.NCaixa));
                }
                catch (Exception exStatus)
                {
                    // On this failure the error is logged and the loop moves on to the next coupon
                    // instead of stopping the run.
                    _uowCafisist.Rollback();

                    string erro = $"Exceção ao atualizar status (NFCe): {exStatus.Message}";

                    falhas.Add((c.NVenda, c.NCaixa, erro));

                    await _logHelper.LogErrorAsync(
                        "UoW - Falha ao atualizar status (NFCe)",
                        new { c.NVenda, c.NCaixa, Erro = exStatus.Message },
                        "NotaSegura");

                    TextPrintingHelper.SimplesMensagem("Erro", "Falha ao atualizar status (NFCe) - Consulte o log de erro para mais detalhes.", false);
                }
            }

            // Written once after the loop, with totals, per-coupon details and the digits-only
            // CNPJ from the configuration.
            await _logHelper.LogInfoAsync(
                "NFCeService - Execução concluída (nfce)",
                new
                {
                    Total = cupons.Count,
                    Sucesso = sucesso.Count,
                    Falhas = falhas.Count,
                    SucessoDetalhe = sucesso.Select(s => new { s.NVenda, s.NCaixa }).ToList(),
                    FalhasDetalhe = falhas.Select(f => new { f.NVenda, f.NCaixa, f.Erro }).ToList(),
                    Limite = limite,
                    CNPJTransmissor = cnpj
                },
                "NotaSegura");

            TextPrintingHelper.SimplesMensagem("Finalizado", "Processo de NFC-e finalizado. Consulte os logs para mais detalhes.", true);
        }

        /// <summary>
        /// Records the error status for one coupon in its own transaction. A failure to save is
        /// rolled back and logged but not rethrown, so the caller still counts the coupon as failed
        /// and goes on.
        /// </summary>
        private async Task PersistirErroAsync(NFCe cupom, string motivo)
        {
            try
            {
                _uowCafisist.BeginTransaction();
                _nfceRepository.AtualizarStatus(cupom.NVenda, cupom.NCaixa, GuardaDocMapper.ToDbValue(GuardaDocStatus.Erro), motivo);
                _uowCafisist.Commit();
            }
            catch (Exception exRegistro)
            {
                _uowCafisist.Rollback();

                await _logHelper.LogErrorAsync(
                    "UoW - Falha ao persistir erro (NFCe)",
                    new { cupom.NVenda, cupom.NCaixa, motivo, exRegistro.Message },
                    "NotaSegura");
            }
        }

        /// <summary>
        /// Reads URL, EMAIL, SENHA and CNPJ from the API section of the ini file and trims them.
        /// Every problem is collected before reporting, so one exception lists all bad keys.
        /// </summary>
        private async Task<(string baseUrl, string email, string senha, string cnpj)> ReadAndValidatePlugStorageConfigAsync(CancellationToken ct)
        {
            string iniPath = _fileHelper.GetIniPath();

            string baseUrl = (_fileHelper.ReadValue("API", "URL", iniPath, "") ?? "").Trim().TrimEnd('/');
            string email = (_fileHelper.ReadValue("API", "EMAIL", iniPath, "") ?? "").Trim();
            string senha = (_fileHelper.ReadValue("API", "SENHA", iniPath, "") ?? "").Trim();
            string cnpjIni = (_fileHelper.ReadValue("API", "CNPJ", iniPath, "") ?? "").Trim();

            List<string> erros = new();

            if (string.IsNullOrWhiteSpace(baseUrl)) erros.Add("API.URL");
            if (string.IsNullOrWhiteSpace(email)) erros.Add("API.EMAIL");
            if (string.IsNullOrWhiteSpace(senha)) erros.Add("API.SENHA");

            if (string.IsNullOrWhiteSpace(cnpjIni))
                erros.Add("API.CNPJ");

            // Format checks run only on non-blank values, so an empty key gives one error rather
            // than two.
            if (!string.IsNullOrWhiteSpace(baseUrl) && !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
                erros.Add("API.URL inválida");

            // The e-mail check only requires an '@' somewhere in the value.
            if (!string.IsNullOrWhiteSpace(email) && !email.Contains('@'))
                erros.Add("API.EMAIL inválido");

            // Punctuation is dropped before counting. A formatted value like "11.222.333/0001-44"
            // gives 14 digits and passes, while "12-345" gives 5 and fails.
            string cnpjDigits = new string(cnpjIni.Where(char.IsDigit).ToArray());
            if (!string.IsNullOrWhiteSpace(cnpjIni) && cnpjDigits.Length != 14)
                erros.Add("API.CNPJ inválido (14 dígitos)");

            if (erros.Count > 0)
            {
                // The logged configuration shows the password as up to eight asterisks, so a
                // 5-character password shows 5 and a 12-character one shows 8. URL, e-mail and
                // CNPJ digits are logged as read.
                await _logHelper.LogErrorAsync(
                    "NotaSegura - Config inválida (NFCe)",
                    new
                    {
                        Erros = erros,
                        ConfigSegura = new
                        {
                            API_URL = baseUrl,
                            API_EMAIL = email,
                            API_SENHA = string.IsNullOrEmpty(senha) ? "" : new string('*', Math.Min(8, senha.Length)),
                            API_CNPJ = cnpjDigits
                        }
                    },
                    "NotaSegura");

                throw new InvalidOperationException($"Config NotaSegura inválida: {string.Join(", ", erros)}.");
            }

            // The CNPJ is returned as digits only, not as written in the file.
            return (baseUrl, email, senha, cnpjDigits);
        }
    }
}
