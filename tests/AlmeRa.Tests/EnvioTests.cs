/*
 * Tests insert notes and CC-e into ESIST, or sales into CAFISIST with their XML in the month's
 * DBARQUIVOS, and then run a send command. Each test checks the GUARDA_DOC status, attempts and
 * error of each row, and the file names the stub stored in armazenados. Rows that must not be sent
 * keep null in all three columns. A refused send keeps status 30 with one attempt and the API's
 * message as the error.
 */
using System.Text;
using Dapper;
using static AlmeRa.Tests.Ambiente;

namespace AlmeRa.Tests;

/// <summary>
/// ENVIAR-NFE-EMITIDAS (authorised and cancelled NF-e, CC-e) and ENVIAR-NFCE-EMITIDAS against the
/// stand-in storage API.
/// </summary>
public class EnvioTests
{
    public EnvioTests() => Preparar();

    /// <summary>
    /// Adds an emitted (ENV_REC E), model 55 note whose key is Chave(cnpj, 55, numero) and returns
    /// its ID from RETURNING; xmlCancelamento goes into FILE_CAN.
    /// </summary>
    private static int InserirNota(string cnpj, int numero, string situacao, string xml, string? xmlCancelamento = null)
    {
        using var esist = Conectar(Esist);
        return esist.QuerySingle<int>(
            "INSERT INTO NOTA (TPAMB, CNPJ_EMITENTE, ENV_REC, SERIE, NUMERO, EMISSAO, CHNFE, MODELO, SITUACAO, FILE_XML, FILE_CAN) "
            + "VALUES (1, @cnpj, 'E', 1, @numero, CURRENT_TIMESTAMP, @chave, 55, @situacao, @xml, @xmlCancelamento) RETURNING ID",
            new { cnpj, numero, chave = Chave(cnpj, 55, numero), situacao, xml, xmlCancelamento });
    }

    /// <summary>
    /// A null status leaves GUARDA_DOC_STATUS empty, as for a CC-e never tried; the sequence is
    /// always 1.
    /// </summary>
    private static int InserirCCe(int notaId, string xml, int? status = null)
    {
        using var esist = Conectar(Esist);
        return esist.QuerySingle<int>(
            "INSERT INTO NOTACCE (NOTA_ID, CCE_SEQUENCIA, CCE_XML, GUARDA_DOC_STATUS) VALUES (@notaId, 1, @xml, @status) RETURNING CCE_ID",
            new { notaId, xml, status });
    }

    /// <summary>
    /// Sales keep the same three columns with a C2_ prefix in CAFISIST, while notes and CC-e keep
    /// them without a prefix in ESIST. id is the name of the key column, placed straight into the
    /// SQL text.
    /// </summary>
    private static (int? Status, int? Tentativas, string? Erro) Guarda(string tabela, string id, int valor)
    {
        using var banco = Conectar(tabela == "VEND" ? Cafisist : Esist);
        var prefixo = tabela == "VEND" ? "C2_" : "";
        return banco.QuerySingle<(int?, int?, string?)>(
            $"SELECT {prefixo}GUARDA_DOC_STATUS, {prefixo}GUARDA_DOC_TENTATIVAS, {prefixo}GUARDA_DOC_ERRO FROM {tabela} WHERE {id} = @valor",
            new { valor });
    }

    /// <summary>
    /// Ordinal order fixes the expected arrays: CCe_ comes before Cancelamento_ because 'C' sorts
    /// before 'a', and both come before NFe_.
    /// </summary>
    private static string[] Armazenados() => Directory.GetFiles(Ambiente.Armazenados).Select(f => Path.GetFileName(f)).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void EnviarNFeEmitidas_guarda_as_autorizadas_a_cancelada_e_a_cce_do_cnpj()
    {
        var autorizada1 = InserirNota(CnpjEmpresa, 101, "AUTORIZADA", NFe(Chave(CnpjEmpresa, 55, 101), "101", DateTime.Today, CnpjEmpresa));
        var autorizada2 = InserirNota(CnpjEmpresa, 102, "AUTORIZADA", NFe(Chave(CnpjEmpresa, 55, 102), "102", DateTime.Today, CnpjEmpresa));
        var cancelada = InserirNota(CnpjEmpresa, 103, "CANCELADA", NFe(Chave(CnpjEmpresa, 55, 103), "103", DateTime.Today, CnpjEmpresa), Evento(Chave(CnpjEmpresa, 55, 103), "110111", 1));
        // A note of another CNPJ, and below it one with an empty FILE_XML, must keep null status,
        // attempts and error after the run.
        var deOutroCnpj = InserirNota("99888777000166", 104, "AUTORIZADA", NFe(Chave("99888777000166", 55, 104), "104", DateTime.Today, "99888777000166"));
        var semXml = InserirNota(CnpjEmpresa, 105, "AUTORIZADA", "");
        var cce = InserirCCe(autorizada1, Evento(Chave(CnpjEmpresa, 55, 101), "110110", 1));

        var (codigo, _) = Executar("ENVIAR-NFE-EMITIDAS");

        Assert.Equal(0, codigo);
        // The authorised notes end at 40, the cancelled one at 60 and the CC-e at 50, each after
        // one attempt with no error. The cancelled note is stored only as its cancellation event.
        Assert.Equal((40, 1, null), Guarda("NOTA", "ID", autorizada1));
        Assert.Equal((40, 1, null), Guarda("NOTA", "ID", autorizada2));
        Assert.Equal((60, 1, null), Guarda("NOTA", "ID", cancelada));
        Assert.Equal((50, 1, null), Guarda("NOTACCE", "CCE_ID", cce));
        Assert.Equal((null, null, null), Guarda("NOTA", "ID", deOutroCnpj));
        Assert.Equal((null, null, null), Guarda("NOTA", "ID", semXml));
        Assert.Equal(
            new[]
            {
                $"CCe_{Chave(CnpjEmpresa, 55, 101)}_1.xml",
                $"Cancelamento_{Chave(CnpjEmpresa, 55, 103)}_1.xml",
                $"NFe_{Chave(CnpjEmpresa, 55, 101)}.xml",
                $"NFe_{Chave(CnpjEmpresa, 55, 102)}.xml"
            },
            Armazenados());
    }

    [Fact]
    public void EnviarNFeEmitidas_corrige_a_cce_com_fechamento_duplicado_e_marca_erro_na_cce_recusada()
    {
        var chave = Chave(CnpjEmpresa, 55, 201);
        // This CC-e ends with a second </procEventoNFe> after a line break and starts at status
        // 30. The stored file must equal the event with a single closing tag, so it is sent
        // without the extra one.
        var corrigida = InserirCCe(1, Evento(chave, "110110", 1) + "\n</procEventoNFe>", status: 30);
        // Truncated XML that the stub answers with HTTP 400: the status stays 30 and the attempts
        // become 1.
        var recusada = InserirCCe(2, "<procEventoNFe><evento>");

        Executar("ENVIAR-NFE-EMITIDAS");

        Assert.Equal((50, 1, null), Guarda("NOTACCE", "CCE_ID", corrigida));
        // TrimEnd ignores whitespace left at the end of the stored file.
        Assert.Equal(Evento(chave, "110110", 1), File.ReadAllText(Path.Combine(Ambiente.Armazenados, $"CCe_{chave}_1.xml")).TrimEnd());
        var (status, tentativas, erro) = Guarda("NOTACCE", "CCE_ID", recusada);
        Assert.Equal((30, 1), (status, tentativas));
        Assert.StartsWith("HTTP 400: XML malformado", erro);
    }

    [Fact]
    public void Config_invalida_da_API_ou_do_banco_termina_com_99_sem_enviar_nada()
    {
        var nota = InserirNota(CnpjEmpresa, 301, "AUTORIZADA", NFe(Chave(CnpjEmpresa, 55, 301), "301", DateTime.Today, CnpjEmpresa));

        // An empty API.EMAIL exits with 99 and the error log names the key. A wrong ESIST.SENHA
        // also exits with 99, and neither run touches the note or stores a file.
        var (codigo, _) = ExecutarComIni("API.EMAIL", "", "ENVIAR-NFE-EMITIDAS");

        Assert.Equal(99, codigo);
        Assert.Contains("API.EMAIL", File.ReadLines(LogDeErro).Last(l => l.Contains("Config inválida")));
        // O ESIST é aberto com o usuário e a senha do INI.
        Assert.Equal(99, ExecutarComIni("ESIST.SENHA", "errada", "ENVIAR-NFE-EMITIDAS").Codigo);
        Assert.Equal((null, null, null), Guarda("NOTA", "ID", nota));
        Assert.Empty(Armazenados());
    }

    [Fact]
    public void EnviarNFCeEmitidas_guarda_as_vendas_com_xml_e_marca_erro_na_venda_sem_xml()
    {
        // The NFC-e XML is the NF-e template with model 65 and a key built from model 65 and the
        // sale number.
        string Nfce(int venda) => NFe(Chave(CnpjEmpresa, 65, venda), venda.ToString(), DateTime.Today, CnpjEmpresa).Replace("<mod>55</mod>", "<mod>65</mod>");
        using (var cafisist = Conectar(Cafisist))
        using (var arquivos = Conectar(DbArquivosDoMes))
        {
            // Sales 1 and 2 are in caixa 1 with a TIPCOD 1 file. Sale 3 is in caixa 2 and its file
            // has TIPCOD 2, and the test expects sale 3 to be reported as not located in
            // DBARQUIVOS.
            foreach (var (venda, caixa, tipoArquivo) in new[] { (1, 1, 1), (2, 1, 1), (3, 2, 2) })
            {
                cafisist.Execute(
                    "INSERT INTO VEND (NCAIXA, NVENDA, DTVENDA, NRCUPFISCAL, MODELO_DOC, CHAVE_ACESSO, C2_NFCE_TRANSMITIDO) VALUES (@caixa, @venda, CURRENT_DATE, @venda, 65, @chave, 'S')",
                    new { caixa, venda, chave = Chave(CnpjEmpresa, 65, venda) });
                // ARQUIVO holds the XML as UTF-8 bytes, and the stored file must match this text
                // exactly.
                arquivos.Execute(
                    "INSERT INTO VEND_ARQUIVOS (NVENDA, NCAIXA, TIPCOD, ARQUIVO) VALUES (@venda, @caixa, @tipoArquivo, @arquivo)",
                    new { venda, caixa, tipoArquivo, arquivo = Encoding.UTF8.GetBytes(Nfce(venda)) });
            }
        }

        var (codigo, _) = Executar("ENVIAR-NFCE-EMITIDAS");

        Assert.Equal(0, codigo);
        // Sent sales end at status 70 after one attempt.
        Assert.Equal((70, 1, null), Guarda("VEND", "NVENDA", 1));
        Assert.Equal((70, 1, null), Guarda("VEND", "NVENDA", 2));
        var (status, tentativas, erro) = Guarda("VEND", "NVENDA", 3);
        Assert.Equal((30, 1), (status, tentativas));
        Assert.Contains("não localizado no DBARQUIVOS", erro);
        Assert.Equal(new[] { $"NFCe_{Chave(CnpjEmpresa, 65, 1)}.xml", $"NFCe_{Chave(CnpjEmpresa, 65, 2)}.xml" }, Armazenados());
        Assert.Equal(Nfce(2), File.ReadAllText(Path.Combine(Ambiente.Armazenados, $"NFCe_{Chave(CnpjEmpresa, 65, 2)}.xml")));

        // O DBARQUIVOS é aberto com o usuário e a senha do INI: com a senha errada o XML não é lido.
        using (var cafisist = Conectar(Cafisist))
            cafisist.Execute("UPDATE VEND SET C2_GUARDA_DOC_STATUS = NULL, C2_GUARDA_DOC_TENTATIVAS = NULL WHERE NVENDA = 1");
        // Clearing sale 1's status and attempts and removing its stored file makes it a candidate
        // again for the next run.
        File.Delete(Path.Combine(Ambiente.Armazenados, $"NFCe_{Chave(CnpjEmpresa, 65, 1)}.xml"));

        // With the wrong DBARQUIVOS password the file is not read, so sale 1 is marked as not
        // located instead of being stored.
        ExecutarComIni("DBARQUIVOS.SENHA", "errada", "ENVIAR-NFCE-EMITIDAS");

        (status, tentativas, erro) = Guarda("VEND", "NVENDA", 1);
        Assert.Equal((30, 1), (status, tentativas));
        Assert.Contains("não localizado no DBARQUIVOS", erro);
        Assert.DoesNotContain($"NFCe_{Chave(CnpjEmpresa, 65, 1)}.xml", Armazenados());
    }
}
