/*
 * Sends pending CCe XML documents to an external storage API one at a time and records each
 * outcome in the Firebird database. Configuration is read from the INI file and validated first,
 * so a bad setting throws before any record is touched. Each document goes through two short
 * transactions on the shared unit of work: one increments its attempt counter before the upload,
 * and the other writes the OK or error status after it. The HTTP call runs between them, outside
 * any transaction. Documents whose last status was error have a trailing duplicated closing tag
 * collapsed in memory before the upload.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AlmeRa.Domain.Enums;
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Domain.Interfaces.Infrastructure.External.PlugStorage;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using AlmeRa.Domain.Interfaces.Services.ESIST;
using AlmeRa.Domain.Models;
using AlmeRa.Infrastructure.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace AlmeRa.Domain.Services.ESIST;

public class CCeService : ICCeService
{
    private readonly ICCeRepository _cceRepository;
    private readonly IPlugStorage _plugStorageClient;
    private readonly ILogHelper _logHelper;
    /// <summary>
    /// Keyed "ESIST" Firebird unit of work. It is begun and then committed or rolled back twice per
    /// document, so each begin must stay paired with its end before the next document starts.
    /// </summary>
    private readonly IUnitOfWorkFirebird _uow;
    private readonly IFileHelper _fileHelper;

    public CCeService(ICCeRepository cceRepository
        , IPlugStorage plugClient
        , ILogHelper log
        , IFileHelper fileHelper
        , [FromKeyedServices("ESIST")] IUnitOfWorkFirebird uow)
    {
        _cceRepository = cceRepository;
        _plugStorageClient = plugClient;
        _logHelper = log;
        _fileHelper = fileHelper;
        _uow = uow;
    }

    /// <summary>
    /// limite caps how many records the repository returns for this run. Per-document failures are
    /// collected in falhas and only reported in the final log. Exceptions that do escape are
    /// invalid configuration, cancellation, a failed attempt-counter commit, and anything thrown by
    /// the upload call.
    /// </summary>
    public async Task EnviarCCePendentesParaPlugStorageAsync(int limite, CancellationToken ct = default)
    {
        // 1) Config centralizada
        var (baseUrl, email, senha, cnpj) = await ReadAndValidatePlugStorageConfigAsync(ct);

        // 2) Busca elegíveis (apenas cnpj nos logs)
        var cces = _cceRepository.ListarCCePendentesDeGuardaNoPlugStorage(limite).ToList();
        // An empty list ends the run with only a notice, and no transaction is opened.
        if (cces.Count == 0)
        {
            TextPrintingHelper.SimplesMensagemAtencao("Atenção", "Nenhuma CCe elegível para guarda.");
            await _logHelper.LogInfoAsync("CCeService - Nenhuma carta de correção elegível", new { limite }, "NotaSegura");
            return;
        }

        var sucesso = new List<int>();
        var falhas = new List<(int EntityId, string Motivo)>();
        foreach (var c in cces)
        {
            // Cancellation is checked only here, at the top of each document. A document already
            // past this point continues to its upload, which receives the same token.
            ct.ThrowIfCancellationRequested();

            // A document with blank XML is counted as a failure and skipped before any
            // transaction, so its counter and status stay as they were.
            if (string.IsNullOrWhiteSpace(c.Xml))
            {
                var motivo = "CCe sem FILE_XML (XML da CCe).";
                falhas.Add((c.Id, motivo));

                await _logHelper.LogWarnAsync("CCeService - CCe sem XML",
                    new { c.Id, c.NotaId, c.Sequencia, Motivo = motivo },
                    modulo: "NotaSegura");

                TextPrintingHelper.SimplesMensagem("Carta de correção", $"CCe sem XML - Nota ID:{c.NotaId} - Sequência da CCe:{c.Sequencia} | Consulte o log de warn para mais detalhes.", false);
                continue;
            }

            // Correção do XML de CCe antes do envio apenas para documentos que falharam anteriormente (ERRO),
            // removendo duplicação de TAG de fechamento no final.
            if (c.GuardaDocStatus == GuardaDocMapper.ToDbValue(GuardaDocStatus.Erro))
            {
                // The in-memory XML is replaced only when the collapse succeeds and the result
                // parses. On any false result, the original text is sent unchanged.
                if (!string.IsNullOrWhiteSpace(c.Xml) &&
                    TryFixDuplicatedClosingTag(c.Xml, out var xmlCorrigido, out var motivoCorrecao))
                {
                    await _logHelper.LogInfoAsync("CCeService - XML saneado (duplicação da TAG </procEventoNFe> removida)",
                        new
                        {
                            CceId = c.Id,
                            NotaId = c.NotaId,
                            Sequencia = c.Sequencia,
                            Motivo = motivoCorrecao,
                            TamanhoOriginal = c.Xml.Length,
                            TamanhoCorrigido = xmlCorrigido.Length,
                            AtualizaBanco = "Não (apenas no payload de envio)"
                        },
                        modulo: "NotaSegura");

                    TextPrintingHelper.SimplesMensagemAtencao("Atenção", $"XML saneado (duplicação da TAG </procEventoNFe> removida)  - Nota ID:{c.NotaId} - Sequência da CCe:{c.Sequencia}.");

                    // This overwrites only the in-memory entity, and the status update below
                    // passes ids only. The stored XML therefore keeps the duplicate, and the fix
                    // is applied again on each later run that sees the error status.
                    c.Xml = xmlCorrigido;
                }
            }
            await _logHelper.LogInfoAsync("CCeService - Documento selecionado para envio",
                new { c.Id, c.NotaId, c.Sequencia, DocumentTipo = "CCe", TamanhoXml = c.Xml?.Length ?? 0, XmlSource = "FILE_XML" },
                modulo: "NotaSegura");

            // UoW-1: marcação de tentativas (transação obrigatória)
            _uow.BeginTransaction();
            try
            {
                // The attempt counter is committed before the upload, so the attempt stays
                // recorded even if the upload or the later status write fails.
                _cceRepository.MarcarTentativaIncrementando(c.Id);
                _uow.Commit();
            }
            catch (Exception exTentativa)
            {
                _uow.Rollback();
                await _logHelper.LogErrorAsync("UoW - Falha ao marcar tentativas",
                    new { c.Id, c.NotaId, c.Sequencia, Exception = exTentativa.Message },
                    modulo: "NotaSegura");
                TextPrintingHelper.SimplesMensagem("Erro", "Falha ao marcar tentativas - Consulte o log de erro para mais detalhes.", false);
                // A failure here rethrows and ends the whole batch, unlike status-write failures
                // below, which are only recorded.
                throw;
            }

            // Chamada externa (fora da transação)
            var result = await _plugStorageClient.EnviarXmlAsync(baseUrl, email, senha, c.Xml!, "CCe", ct);

            // UoW-2: atualização de status (transação obrigatória)
            _uow.BeginTransaction();
            try
            {
                if (result.Success)
                {
                    _cceRepository.AtualizarStatus(new[] { c.Id }, GuardaDocMapper.ToDbValue(GuardaDocStatus.CCeOk));
                }
                else
                {
                    // A null message from the client falls back to a fixed text, so neither the
                    // stored error nor the failure list receives null.
                    var msg = result.Message ?? "Erro não informado pela API.";
                    _cceRepository.AtualizarStatus(new[] { c.Id }, GuardaDocMapper.ToDbValue(GuardaDocStatus.Erro), msg);
                    falhas.Add((c.Id, msg));

                    TextPrintingHelper.SimplesMensagem("Erro", "Não foi possivel realizar a guarda da CCe - Consulte log de erro para mais detalhes.", false);
                }

                _uow.Commit();

                // Success is recorded only after the commit, so a document whose status write
                // throws lands in falhas instead of sucesso.
                if (result.Success)
                {
                    sucesso.Add(c.Id);
                    TextPrintingHelper.SimplesMensagem("Sucesso", $"Upload da carta de correção realizado com sucesso - Nota ID:{c.NotaId} - Sequência da CCe:{c.Sequencia}", true);
                }
            }
            catch (Exception exResult)
            {
                // Rolling back drops the status write but keeps the attempt counter committed
                // earlier, and the loop moves on to the next document.
                _uow.Rollback();

                var motivo = $"Exceção ao atualizar status da CCe {c.Id}: {exResult.Message}";
                falhas.Add((c.Id, motivo));

                await _logHelper.LogErrorAsync("UoW - Falha ao atualizar status (CCe)",
                    new { c.Id, Exception = exResult.Message },
                    modulo: "NotaSegura");

                TextPrintingHelper.SimplesMensagem("Erro", "Falha ao atualizar status (CCe) - Consulte o log de erro para mais detalhes.", false);
            }
        }

        // Only the digits-only CNPJ from the configuration goes into this summary; the email and
        // password are not included.
        await _logHelper.LogInfoAsync("CCeService - Execução concluída (cce)",
            new
            {
                Total = cces.Count,
                Sucesso = sucesso.Count,
                Falhas = falhas.Count,
                SucessoIds = sucesso,
                FalhasDetalhes = falhas.Select(f => new { Id = f.EntityId, Exception = f.Motivo }).ToList(),
                Cnpj = cnpj,
                Limite = limite
            },
            modulo: "NotaSegura");
        TextPrintingHelper.SimplesMensagem("Finalizado", $"Processo de CCe finalizado. Consulte os logs para mais detalhes.", true);
    }

    /// <summary>
    /// Reads the four API keys from the INI file, trims them, and strips trailing slashes from the
    /// URL. It collects every problem before failing, so one exception lists all bad keys. For
    /// example, a CNPJ of "12.345.678/0001-90" keeps 14 digits and passes, while "123" adds the
    /// 14-digit error.
    /// </summary>
    private async Task<(string BaseUrl, string Email, string Senha, string Cnpj)> ReadAndValidatePlugStorageConfigAsync(CancellationToken ct)
    {
        var iniPath = _fileHelper.GetIniPath();

        var baseUrl = (_fileHelper.ReadValue("API", "URL", iniPath, "") ?? string.Empty).Trim().TrimEnd('/');
        var email = (_fileHelper.ReadValue("API", "EMAIL", iniPath, "") ?? string.Empty).Trim();
        var senha = (_fileHelper.ReadValue("API", "SENHA", iniPath, "") ?? string.Empty).Trim();
        var cnpjRaw = (_fileHelper.ReadValue("API", "CNPJ", iniPath, "") ?? string.Empty).Trim();

        var erros = new List<string>();
        if (string.IsNullOrWhiteSpace(baseUrl)) erros.Add("API.URL");
        if (string.IsNullOrWhiteSpace(email)) erros.Add("API.EMAIL");
        if (string.IsNullOrWhiteSpace(senha)) erros.Add("API.SENHA");
        if (string.IsNullOrWhiteSpace(cnpjRaw)) erros.Add("API.CNPJ");

        // Format is checked only when a URL is present, so a blank URL reports just the missing
        // key and not an invalid one as well.
        if (!string.IsNullOrWhiteSpace(baseUrl) &&
            !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            erros.Add("API.URL inválida");

        if (!string.IsNullOrWhiteSpace(email) && !email.Contains('@'))
            erros.Add("API.EMAIL inválido");

        // Punctuation is dropped before counting, and these digits, not the raw text, are what the
        // method returns.
        var cnpjDigits = new string(cnpjRaw.Where(char.IsDigit).ToArray());
        if (!string.IsNullOrWhiteSpace(cnpjRaw) && cnpjDigits.Length != 14)
            erros.Add("API.CNPJ inválido (esperado 14 dígitos)");

        var cfgLog = new
        {
            BaseUrl = baseUrl,
            Email = email,
            SenhaPresente = string.IsNullOrEmpty(senha) ? "" : new string('*', Math.Min(8, senha.Length)),
            Cnpj = cnpjDigits
        };

        if (erros.Count > 0)
        {
            await _logHelper.LogErrorAsync("NotaSegura - Config inválida",
                new { Erros = erros, Config = cfgLog },
                modulo: "NotaSegura");

            throw new InvalidOperationException($"Config NotaSegura inválida: {string.Join(", ", erros)}.");
        }

        return (baseUrl, email, senha, cnpjDigits);
    }

    /// <summary>
    /// Collapses a run of repeated closing procEventoNFe tags at the very end of the document into
    /// one, and accepts the result only if it parses as XML. It returns false with xmlOut equal to
    /// the input when the XML is blank, lacks the tag, has no trailing repetition, or fails to
    /// parse after collapsing. motivo is filled only in the blank and parse-failure cases.
    /// </summary>
    private static bool TryFixDuplicatedClosingTag(string xmlIn, out string xmlOut, out string motivo)
    {
        xmlOut = xmlIn;
        motivo = string.Empty;

        if (string.IsNullOrWhiteSpace(xmlIn))
        {
            motivo = "XML vazio.";
            return false;
        }

        // Trailing whitespace is removed so that the pattern's end anchor matches even when the
        // file ends in a newline. The returned text is therefore trimmed as well.
        var t = xmlIn.TrimEnd();

        // Heurística simples e efetiva para o erro 311 reportado:
        // colapsa sequências repetidas de "</procEventoNFe>" no final do arquivo.
        const string closeTag = "</procEventoNFe>";

        if (!t.Contains(closeTag, StringComparison.OrdinalIgnoreCase))
            return false;

        // Remove duplicações repetidas (com ou sem espaços entre as tags).
        // Ex.: </procEventoNFe></procEventoNFe> -> </procEventoNFe>
        // Ex.: </procEventoNFe></procEventoNFe></procEventoNFe> -> </procEventoNFe>
        var collapsed = Regex.Replace(
            t,
            @"(</procEventoNFe>\s*)(</procEventoNFe>\s*)+$",
            "$1",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // An unchanged string means there was no trailing duplicate, so the caller keeps the
        // original XML.
        if (ReferenceEquals(t, collapsed) || t.Equals(collapsed, StringComparison.Ordinal))
            return false;

        // Prova final: confirmar que agora parseia como XML.
        try
        {
            // The parsed document is discarded; the parse serves only to reject a collapse that
            // left the document malformed.
            _ = XDocument.Parse(collapsed);
        }
        catch (Exception ex)
        {
            motivo = "XML ficou malformado após tentativa de correção: " + ex.Message;
            return false;
        }

        xmlOut = collapsed;
        motivo = "Removido fechamento duplicado de </procEventoNFe> no final do documento.";
        return true;
    }
}
