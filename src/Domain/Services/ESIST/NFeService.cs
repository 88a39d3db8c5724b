/*
 * Drives two jobs against the storage API, and both first read the URL, e-mail, password and CNPJ
 * from the API section of the INI. The upload job lists the pending issued notes of that CNPJ,
 * sends each note's XML through IPlugStorage and writes the resulting status back through
 * INFeRepository. The download job walks days from a start date kept in PARAMETRO and lists the
 * keys received on each day, page by page. It inserts the unknown keys into NOTA with a NOTALOG
 * line and moves that start date forward only after a whole day succeeds. Every transaction in
 * both jobs runs on the one shared ESIST unit of work, and progress goes to the console and to the
 * log helper.
 */
using System.Globalization;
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

/// <summary>
/// Sends the issued NF-e (authorised and cancelled) one at a time and downloads the NF-e and CT-e
/// addressed to the company into NOTA. Each upload uses two short transactions like CCeService:
/// one counts the attempt before the external call, one records the result after it.
/// </summary>
public class NFeService : INFeService
{
    /// <summary>
    /// These model codes go to the key listing as its mod filter and to PARAMETRO to choose which
    /// start date is read and advanced, so NF-e and CT-e keep separate checkpoints.
    /// </summary>
    private const string ModeloNFe = "55";
    private const string ModeloCTe = "57";

    private readonly INFeRepository _nfeRepository;
    private readonly INFeLogRepository _nfeLogRepository;
    private readonly IParametroRepository _parametroRepository;
    private readonly IPlugStorage _plugStorageClient;
    private readonly ILogHelper _logHelper;
    private readonly IFileHelper _fileHelper;
    /// <summary>
    /// This single ESIST unit of work backs every transaction in the class. In each method, each
    /// BeginTransaction is followed by a Commit or a Rollback before the next BeginTransaction.
    /// </summary>
    private readonly IUnitOfWorkFirebird _uow;

    public NFeService(INFeRepository nfeRepository
        , INFeLogRepository nfeLogRepository
        , IParametroRepository parametroRepository
        , IPlugStorage plugClient
        , ILogHelper log
        , IFileHelper fileHelper
        , [FromKeyedServices("ESIST")] IUnitOfWorkFirebird uow)
    {
        _nfeRepository = nfeRepository;
        _nfeLogRepository = nfeLogRepository;
        _parametroRepository = parametroRepository;
        _plugStorageClient = plugClient;
        _logHelper = log;
        _fileHelper = fileHelper;
        _uow = uow;
    }

    /// <summary>
    /// Both upload entry points share one routine. The flag picks the XML column, the document type
    /// sent to the API and the final status.
    /// </summary>
    public Task EnviarNFeAutorizadasPendentesParaPlugStorageAsync(int limite, CancellationToken ct = default)
        => EnviarNFePendentesAsync(limite, cancelada: false, ct);

    public Task EnviarNFeCanceladasPendentesParaPlugStorageAsync(int limite, CancellationToken ct = default)
        => EnviarNFePendentesAsync(limite, cancelada: true, ct);

    /// <summary>
    /// Both download entry points share one routine. The model code selects the listing filter and
    /// the checkpoint, while the label only feeds messages.
    /// </summary>
    public Task ProcessarXmlEntradasNFeIncrementalAsync(int pageSize = 30, CancellationToken ct = default)
        => ProcessarXmlEntradasIncrementalAsync(ModeloNFe, "NF-e", pageSize, ct);

    public Task ProcessarXmlEntradasCTeIncrementalAsync(int pageSize = 30, CancellationToken ct = default)
        => ProcessarXmlEntradasIncrementalAsync(ModeloCTe, "CT-e", pageSize, ct);

    /// <summary>
    /// Authorised notes send FILE_XML and end in NFeOk; cancelled notes send FILE_CAN and end in
    /// CancelamentoOk. A note without that XML is counted as a failure and not sent.
    /// </summary>
    private async Task EnviarNFePendentesAsync(int limite, bool cancelada, CancellationToken ct)
    {
        // 1) Config centralizada
        var (baseUrl, email, senha, cnpj) = await ReadAndValidatePlugStorageConfigAsync(ct);

        // tipoDocumento is sent to the API as document_type and logged; descricao only feeds
        // console and log text.
        var tipoDocumento = cancelada ? "Cancelamento" : "NFe";
        var descricao = cancelada ? "NF-e cancelada" : "NF-e autorizada";
        var statusOk = cancelada ? GuardaDocStatus.CancelamentoOk : GuardaDocStatus.NFeOk;

        // 2) Busca elegíveis do CNPJ do INI
        var notas = (cancelada
            ? _nfeRepository.ListarNFeCanceladasPendentesDeGuardaNoPlugStorage(limite, cnpj)
            : _nfeRepository.ListarNFeEmitidasPendentesDeGuardaNoPlugStorage(limite, cnpj)).ToList();
        // An empty list ends the run after a warning and an info log, without the closing summary.
        if (notas.Count == 0)
        {
            TextPrintingHelper.SimplesMensagemAtencao("Atenção", $"Nenhuma {descricao} elegível para guarda.");
            await _logHelper.LogInfoAsync($"NFeService - Nenhuma {descricao} elegível", new { limite, Cnpj = cnpj }, "NotaSegura");
            return;
        }

        var sucesso = new List<int>();
        var falhas = new List<(int EntityId, string Motivo)>();
        foreach (var n in notas)
        {
            // Cancellation is checked before each note. A requested stop therefore leaves the
            // notes already handled committed and skips the summary log.
            ct.ThrowIfCancellationRequested();

            var xml = cancelada ? n.XmlCancelamento : n.Xml;
            // A missing XML is recorded as a failure without touching the attempt counter or the
            // status, so the note's status is left as it was.
            if (string.IsNullOrWhiteSpace(xml))
            {
                var motivo = cancelada ? "NF-e sem FILE_CAN (XML do cancelamento)." : "NF-e sem FILE_XML (XML da NF-e).";
                falhas.Add((n.Id, motivo));

                await _logHelper.LogWarnAsync("NFeService - NF-e sem XML",
                    new { n.Id, n.Serie, n.Numero, n.ChaveAcesso, Motivo = motivo },
                    "NotaSegura");

                TextPrintingHelper.SimplesMensagem(descricao, $"NF-e sem XML - Série:{n.Serie} - Número:{n.Numero} | Consulte o log de warn para mais detalhes.", false);
                continue;
            }

            await _logHelper.LogInfoAsync("NFeService - Documento selecionado para envio",
                new { n.Id, n.Serie, n.Numero, n.ChaveAcesso, DocumentTipo = tipoDocumento, TamanhoXml = xml.Length, XmlSource = cancelada ? "FILE_CAN" : "FILE_XML" },
                "NotaSegura");

            // UoW-1: marcação de tentativas (transação obrigatória)
            _uow.BeginTransaction();
            // The attempt is committed on its own before the external call, so it stays counted
            // even when the upload, or anything after it, fails or throws.
            try
            {
                _nfeRepository.MarcarTentativaIncrementando(n.Id);
                _uow.Commit();
            }
            catch (Exception exTentativa)
            {
                _uow.Rollback();
                await _logHelper.LogErrorAsync("UoW - Falha ao marcar tentativas (NFe)",
                    new { n.Id, n.Serie, n.Numero, Exception = exTentativa.Message },
                    "NotaSegura");
                TextPrintingHelper.SimplesMensagem("Erro", "Falha ao marcar tentativas - Consulte o log de erro para mais detalhes.", false);
                // A failure to count the attempt stops the whole run. The exception leaves the
                // loop and the summary log is not written.
                throw;
            }

            // Chamada externa (fora da transação)
            var result = await _plugStorageClient.EnviarXmlAsync(baseUrl, email, senha, xml, tipoDocumento, ct);

            // UoW-2: atualização de status (transação obrigatória)
            _uow.BeginTransaction();
            try
            {
                // Success stores statusOk. A failure stores Erro with the API's message, so the
                // reason stays on the note. Either write is committed by the same Commit below.
                if (result.Success)
                {
                    _nfeRepository.AtualizarStatus(new[] { n.Id }, GuardaDocMapper.ToDbValue(statusOk));
                }
                else
                {
                    var msg = result.Message ?? "Erro não informado pela API.";
                    _nfeRepository.AtualizarStatus(new[] { n.Id }, GuardaDocMapper.ToDbValue(GuardaDocStatus.Erro), msg);
                    falhas.Add((n.Id, msg));

                    TextPrintingHelper.SimplesMensagem("Erro", $"Não foi possivel realizar a guarda da {descricao} - Consulte log de erro para mais detalhes.", false);
                }

                _uow.Commit();

                // The note counts as a success only after its status is committed. If the commit
                // throws, the catch below records the note as a failure instead.
                if (result.Success)
                {
                    sucesso.Add(n.Id);
                    TextPrintingHelper.SimplesMensagem("Sucesso", $"Upload da {descricao} realizado com sucesso - Série:{n.Serie} - Número:{n.Numero}", true);
                }
            }
            catch (Exception exResult)
            {
                // Unlike the attempt step, a failure here is logged and the loop goes on with the
                // next note. The note keeps its counted attempt but not its new status.
                _uow.Rollback();

                var motivo = $"Exceção ao atualizar status da NF-e {n.Id}: {exResult.Message}";
                falhas.Add((n.Id, motivo));

                await _logHelper.LogErrorAsync("UoW - Falha ao atualizar status (NFe)",
                    new { n.Id, Exception = exResult.Message },
                    "NotaSegura");

                TextPrintingHelper.SimplesMensagem("Erro", "Falha ao atualizar status (NFe) - Consulte o log de erro para mais detalhes.", false);
            }
        }

        // The run summary holds the totals, the ids sent and each failure with its reason,
        // including notes skipped for a missing XML.
        await _logHelper.LogInfoAsync($"NFeService - Execução concluída ({tipoDocumento})",
            new
            {
                Total = notas.Count,
                Sucesso = sucesso.Count,
                Falhas = falhas.Count,
                SucessoIds = sucesso,
                FalhasDetalhes = falhas.Select(f => new { Id = f.EntityId, Exception = f.Motivo }).ToList(),
                Cnpj = cnpj,
                Limite = limite
            },
            "NotaSegura");
        TextPrintingHelper.SimplesMensagem("Finalizado", $"Processo de {descricao} finalizado. Consulte os logs para mais detalhes.", true);
    }

    /// <summary>
    /// Walks one day at a time from the start date in PARAMETRO up to today, paging through that
    /// day's keys. A key already in NOTA is skipped; a new one is downloaded and inserted with its
    /// NOTALOG line in one transaction. Only a day before today that ended without failure moves
    /// the start date to the next day; a failed day or a failed listing ends the run there.
    /// </summary>
    private async Task ProcessarXmlEntradasIncrementalAsync(string modelo, string descricao, int pageSize, CancellationToken ct)
    {
        // Config is read and checked before PARAMETRO is touched. An invalid INI throws here and
        // nothing is downloaded.
        var (baseUrl, email, senha, cnpj) = await ReadAndValidatePlugStorageConfigAsync(ct);

        var hoje = DateTime.Today;
        // .Date drops any time part, so the day loop steps from midnight to midnight and compares
        // directly with DateTime.Today.
        var dataInicial = _parametroRepository.ObterDataInicialParaBaixaPlugStorage(modelo).Date;

        int inseridos = 0, ignorados = 0;
        var falhas = new List<(string Chave, string Motivo)>();
        bool interrompido = false;

        // Both ends are inclusive. A start date of two days ago gives three passes, the last one
        // for today, while a start date after today gives none and only the summary is written.
        for (var dia = dataInicial; dia <= hoje; dia = dia.AddDays(1))
        {
            // Failures are counted before the day, so the check after paging can tell whether this
            // day added any.
            var falhasAntes = falhas.Count;
            // A null lastId asks for the first page of the day. Each later page is requested after
            // the previous page's last key.
            string? lastId = null;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // Start and end date are both dia, so each listing covers exactly one day.
                var pagina = await _plugStorageClient.ListarChavesEntradasAsync(baseUrl, email, senha, dia, dia, modelo, pageSize, lastId, ct);
                // A listing failure stops paging and, through interrompido, the whole run. Keys
                // already stored from earlier pages of this day stay stored, and the checkpoint
                // stays on this day.
                if (!pagina.Success)
                {
                    await _logHelper.LogErrorAsync($"NFeService - Falha ao listar chaves ({descricao})",
                        new { Dia = dia.ToString("yyyy-MM-dd"), Modelo = modelo, LastId = lastId, pagina.Message },
                        "NotaSegura");
                    TextPrintingHelper.SimplesMensagem("Erro", $"Falha ao listar {descricao} destinadas de {dia:dd/MM/yyyy} - Consulte o log de erro para mais detalhes.", false);
                    interrompido = true;
                    break;
                }

                foreach (var chave in pagina.Invoices)
                {
                    ct.ThrowIfCancellationRequested();

                    // A key whose id is found in NOTA counts as already present and is neither
                    // downloaded nor reported as a failure. This is what lets a day be processed
                    // again without duplicates.
                    if (_nfeRepository.ObterIdPorChave(chave) > 0)
                    {
                        ignorados++;
                        continue;
                    }

                    var motivo = await BaixarEGravarEntradaAsync(baseUrl, email, senha, chave, descricao, ct);
                    if (motivo is null)
                    {
                        inseridos++;
                        TextPrintingHelper.SimplesMensagem("Sucesso", $"{descricao} destinada gravada - Chave:{chave}", true);
                        continue;
                    }

                    // A failed key does not stop the rest of the page or the following pages. The
                    // day is still finished, then treated as failed below.
                    falhas.Add((chave, motivo));
                    await _logHelper.LogErrorAsync($"NFeService - Falha ao baixar/gravar {descricao} destinada",
                        new { Chave = chave, Dia = dia.ToString("yyyy-MM-dd"), Motivo = motivo },
                        "NotaSegura");
                    TextPrintingHelper.SimplesMensagem("Erro", $"Falha ao baixar/gravar {descricao} - Chave:{chave} - Consulte o log de erro para mais detalhes.", false);
                }

                // Paging ends on a short page, on a missing last key, or when the API returns the
                // key that was just sent. With pageSize 30, a page of 30 keys ending in key K asks
                // for the next page after K, and a following page of 12 keys ends the day.
                if (pagina.Invoices.Count < pageSize || string.IsNullOrEmpty(pagina.LastId) || pagina.LastId == lastId)
                    break;

                lastId = pagina.LastId;
            }

            // Listagem ou documento com falha: o checkpoint fica neste dia e a próxima execução o processa de novo.
            if (interrompido || falhas.Count > falhasAntes)
            {
                // The flag is also set for document failures, so the summary and the final message
                // report the run as interrupted.
                interrompido = true;
                break;
            }

            // Checkpoint: avança apenas após concluir o dia (D+1)
            if (dia < hoje)
            {
                // The checkpoint moves to the next day only for days before today. After a clean
                // pass over two days ago and yesterday, the start date becomes today; today itself
                // is never advanced, so the next run reads today again and skips keys already
                // stored.
                _uow.BeginTransaction();
                try
                {
                    // The date is stored as yyyy-MM-dd with the invariant culture, so the value
                    // does not depend on the machine's regional settings.
                    _parametroRepository.AtualizarDataInicialParaBaixarXML(modelo, dia.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    _uow.Commit();
                }
                catch
                {
                    _uow.Rollback();
                    // A failed checkpoint write is rethrown and ends the run without the summary.
                    // The day's documents are already committed and are skipped as existing when
                    // the day is read again.
                    throw;
                }
            }
        }

        // DataInicial is the start date read when the run began, not the checkpoint that may have
        // moved during it.
        await _logHelper.LogInfoAsync($"NFeService - Execução concluída (entradas {descricao})",
            new
            {
                Modelo = modelo,
                DataInicial = dataInicial.ToString("yyyy-MM-dd"),
                Inseridos = inseridos,
                JaExistentes = ignorados,
                Falhas = falhas.Count,
                FalhasDetalhes = falhas.Select(f => new { f.Chave, f.Motivo }).ToList(),
                Interrompido = interrompido,
                Cnpj = cnpj,
                PageSize = pageSize
            },
            "NotaSegura");
        // The last argument marks the message as a success only when no day was interrupted.
        TextPrintingHelper.SimplesMensagem("Finalizado", $"Baixa de {descricao} destinadas finalizada. Consulte os logs para mais detalhes.", !interrompido);
    }

    /// <summary>
    /// Returns null when the document was inserted, else the reason of the failure.
    /// </summary>
    private async Task<string?> BaixarEGravarEntradaAsync(string baseUrl, string email, string senha, string chave, string descricao, CancellationToken ct)
    {
        // The download happens before any transaction opens. An API failure or an empty body
        // returns the API's message, or a default text, as the reason.
        var xmlResult = await _plugStorageClient.BaixarXmlEntradaAsync(baseUrl, email, senha, chave, ct);
        if (!xmlResult.Success || string.IsNullOrWhiteSpace(xmlResult.Raw))
            return xmlResult.Message ?? "XML não retornado pela API.";

        // Parsing, the NOTA insert and its NOTALOG line share one transaction, so a document that
        // fails to parse or insert leaves neither row.
        _uow.BeginTransaction();
        try
        {
            var doc = LerDocumentoEntrada(xmlResult.Raw, chave);
            var notaId = _nfeRepository.InsertEntradaDocumentoReturningId(doc);
            _nfeLogRepository.InserirNotaLog(notaId, complemento: $"{descricao} destinada baixada do PlugStorage/Nota Segura.");
            _uow.Commit();
            return null;
        }
        catch (Exception ex)
        {
            _uow.Rollback();
            // The exception message becomes the reason the caller records. The exception is not
            // rethrown, so one bad document does not stop the day.
            return ex.Message;
        }
    }

    /// <summary>
    /// Reads the fields of an NF-e (nfeProc) or CT-e (cteProc) by element name, whatever the
    /// namespace. The access key comes from the protocol, else the listed key is kept.
    /// </summary>
    private static NFe LerDocumentoEntrada(string xml, string chave)
    {
        // XDocument.Parse throws on malformed XML. That exception and every exception from the
        // parsing below reach the caller's catch, which rolls back the insert.
        var raiz = XDocument.Parse(xml).Root ?? throw new FormatException("XML sem elemento raiz.");

        // No returns the first descendant with that local name in document order, at any depth and
        // in any namespace, or null when the parent is null or has no such descendant. Texto adds
        // the trimmed text.
        XElement? No(XElement? pai, string nome) => pai?.Descendants().FirstOrDefault(e => e.Name.LocalName == nome);
        string? Texto(XElement? pai, string nome) => No(pai, nome)?.Value.Trim();

        // Only ide is required. A missing emit, dest or infProt just leaves the fields read from
        // it null.
        var ide = No(raiz, "ide") ?? throw new FormatException("XML sem o grupo <ide>.");
        var emit = No(raiz, "emit");
        var dest = No(raiz, "dest");
        var infProt = No(raiz, "infProt");
        // dhEmi is tried before dEmi, and vNF (NF-e total) before vTPrest (CT-e service total), so
        // one reader serves both models.
        var emissao = Texto(ide, "dhEmi") ?? Texto(ide, "dEmi");
        var total = Texto(raiz, "vNF") ?? Texto(raiz, "vTPrest");

        // A missing serie, number or model becomes 0, while text that is not a number makes
        // int.Parse throw. Taking DateTimeOffset.DateTime drops the emission's offset, and the
        // total is parsed with a dot as the decimal separator.
        return new NFe
        {
            CnpjEmitente = Texto(emit, "CNPJ"),
            RazaoEmitente = Texto(emit, "xNome"),
            Serie = int.Parse(Texto(ide, "serie") ?? "0", CultureInfo.InvariantCulture),
            Numero = int.Parse(Texto(ide, "nNF") ?? Texto(ide, "nCT") ?? "0", CultureInfo.InvariantCulture),
            Emissao = emissao is null ? null : DateTimeOffset.Parse(emissao, CultureInfo.InvariantCulture).DateTime,
            CnpjDestinatario = Texto(dest, "CNPJ") ?? Texto(dest, "CPF"),
            RazaoDestinatario = Texto(dest, "xNome"),
            ValorNota = total is null ? null : decimal.Parse(total, CultureInfo.InvariantCulture),
            ChaveAcesso = Texto(infProt, "chNFe") ?? Texto(infProt, "chCTe") ?? chave,
            NProt = Texto(infProt, "nProt"),
            Modelo = int.Parse(Texto(ide, "mod") ?? "0", CultureInfo.InvariantCulture),
            Xml = xml
        };
    }

    /// <summary>
    /// Same reading and checks of the API section as CCeService and NFCeService; every problem is
    /// named in one exception and nothing is read from the database before it passes.
    /// </summary>
    private async Task<(string BaseUrl, string Email, string Senha, string Cnpj)> ReadAndValidatePlugStorageConfigAsync(CancellationToken ct)
    {
        // Every value is read from the API section of the INI path the file helper returns and
        // then trimmed; a missing key is read as empty.
        var iniPath = _fileHelper.GetIniPath();

        // Trailing slashes are removed because the client appends paths such as /invoices to this
        // URL.
        var baseUrl = (_fileHelper.ReadValue("API", "URL", iniPath, "") ?? string.Empty).Trim().TrimEnd('/');
        var email = (_fileHelper.ReadValue("API", "EMAIL", iniPath, "") ?? string.Empty).Trim();
        var senha = (_fileHelper.ReadValue("API", "SENHA", iniPath, "") ?? string.Empty).Trim();
        var cnpjRaw = (_fileHelper.ReadValue("API", "CNPJ", iniPath, "") ?? string.Empty).Trim();

        // All problems are gathered before failing, so one error message lists every missing or
        // invalid key at once.
        var erros = new List<string>();
        if (string.IsNullOrWhiteSpace(baseUrl)) erros.Add("API.URL");
        if (string.IsNullOrWhiteSpace(email)) erros.Add("API.EMAIL");
        if (string.IsNullOrWhiteSpace(senha)) erros.Add("API.SENHA");
        if (string.IsNullOrWhiteSpace(cnpjRaw)) erros.Add("API.CNPJ");

        // Format checks run only on values that are present, so an empty key adds one error rather
        // than two.
        if (!string.IsNullOrWhiteSpace(baseUrl) &&
            !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            erros.Add("API.URL inválida");

        if (!string.IsNullOrWhiteSpace(email) && !email.Contains('@'))
            erros.Add("API.EMAIL inválido");

        // Only digits are kept, so punctuation in the INI is allowed. Exactly 14 digits pass and
        // any other count adds an error; the digit-only value is what the caller receives.
        var cnpjDigits = new string(cnpjRaw.Where(char.IsDigit).ToArray());
        if (!string.IsNullOrWhiteSpace(cnpjRaw) && cnpjDigits.Length != 14)
            erros.Add("API.CNPJ inválido (esperado 14 dígitos)");

        if (erros.Count > 0)
        {
            // The log shows the config without the password, only up to eight asterisks: 8 for a
            // 12-character password and 3 for a 3-character one.
            await _logHelper.LogErrorAsync("NotaSegura - Config inválida (NFe)",
                new
                {
                    Erros = erros,
                    Config = new
                    {
                        BaseUrl = baseUrl,
                        Email = email,
                        SenhaPresente = string.IsNullOrEmpty(senha) ? "" : new string('*', Math.Min(8, senha.Length)),
                        Cnpj = cnpjDigits
                    }
                },
                "NotaSegura");

            throw new InvalidOperationException($"Config NotaSegura inválida: {string.Join(", ", erros)}.");
        }

        return (baseUrl, email, senha, cnpjDigits);
    }
}
