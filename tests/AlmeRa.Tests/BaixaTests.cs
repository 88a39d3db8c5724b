/*
 * Each test writes XML files named after their access keys into the stub's entradas folder and
 * sets a start date in PARAMETRO: ID 16 for NF-e, 19 for CT-e. It then runs one download command
 * and reads back NOTA, each note's NOTALOG count and the start date. The constructor's Preparar
 * empties NOTA and the stub folders, so a test sees only the documents it writes.
 */
using Dapper;
using static AlmeRa.Tests.Ambiente;

namespace AlmeRa.Tests;

/// <summary>
/// BAIXAR-NFE-DESTINADAS and BAIXAR-CTE-DESTINADAS: documents in the stand-in's incoming folder go
/// into NOTA, one day at a time from the start date in PARAMETRO.
/// </summary>
public class BaixaTests
{
    private static readonly DateTime Ontem = DateTime.Today.AddDays(-1);
    private static readonly DateTime Anteontem = DateTime.Today.AddDays(-2);

    public BaixaTests() => Preparar();

    private static void Entrada(string chave, string xml) => File.WriteAllText(Path.Combine(Entradas, chave + ".xml"), xml);

    /// <summary>
    /// Minimal CT-e with model 57, number 701 and a total of 150.00. Its issuer is a third CNPJ,
    /// unlike both the supplier and the company, and the company appears as dest.
    /// </summary>
    private static string CTe(string chave, DateTime emissao)
        => $"<cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"4.00\"><CTe><infCte Id=\"CTe{chave}\" versao=\"4.00\">"
         + $"<ide><mod>57</mod><serie>1</serie><nCT>701</nCT><dhEmi>{emissao:yyyy-MM-dd}T08:00:00-03:00</dhEmi></ide>"
         + "<emit><CNPJ>77888999000100</CNPJ><xNome>Transportadora X</xNome></emit>"
         + $"<rem><CNPJ>{CnpjFornecedor}</CNPJ><xNome>Fornecedor Ltda</xNome></rem><dest><CNPJ>{CnpjEmpresa}</CNPJ><xNome>Empresa Teste Ltda</xNome></dest>"
         + $"<vPrest><vTPrest>150.00</vTPrest></vPrest></infCte></CTe><protCTe><infProt><chCTe>{chave}</chCTe><nProt>157260000000701</nProt></infProt></protCTe></cteProc>";

    private static void DataInicial(int parametro, DateTime data)
    {
        using var esist = Conectar(Esist);
        esist.Execute("UPDATE PARAMETRO SET VALOR = @data WHERE ID = @parametro", new { data, parametro });
    }

    private static DateTime DataInicial(int parametro)
    {
        using var esist = Conectar(Esist);
        return esist.QuerySingle<DateTime>("SELECT VALOR FROM PARAMETRO WHERE ID = @parametro", new { parametro });
    }

    private static List<dynamic> Notas()
    {
        using var esist = Conectar(Esist);
        // LOGS counts the NOTALOG rows of each note. Ordering by CHNFE lines the rows up with keys
        // built in number order, because keys of one issuer, model and month differ only in the
        // number digits.
        return esist.Query("SELECT N.*, (SELECT COUNT(*) FROM NOTALOG L WHERE L.NOTA_ID = N.ID) AS LOGS FROM NOTA N ORDER BY N.CHNFE").ToList();
    }

    [Fact]
    public void BaixarNFeDestinadas_insere_as_notas_de_dois_dias_e_avanca_a_data_ate_hoje()
    {
        var chaves = new[] { 501, 502, 503 }.Select(n => Chave(CnpjFornecedor, 55, n)).ToArray();
        Entrada(chaves[0], NFe(chaves[0], "501", Anteontem));
        Entrada(chaves[1], NFe(chaves[1], "502", Ontem));
        Entrada(chaves[2], NFe(chaves[2], "503", Ontem));
        // A CT-e in the same folder checks that the NF-e command leaves model 57 out: only the
        // three NF-e keys are expected in NOTA.
        Entrada(Chave(CnpjFornecedor, 57, 701), CTe(Chave(CnpjFornecedor, 57, 701), Ontem));
        DataInicial(16, Anteontem);

        var (codigo, _) = Executar("BAIXAR-NFE-DESTINADAS");

        Assert.Equal(0, codigo);
        var notas = Notas();
        Assert.Equal(chaves, notas.Select(n => (string)n.CHNFE));
        var primeira = notas[0];
        // The supplier name "Fornecedor Ltda" from xNome is expected in upper case, with ENV_REC
        // R, serie 2 and number 501 taken from the XML.
        Assert.Equal(("R", CnpjFornecedor, "FORNECEDOR LTDA", 2, 501), ((string)primeira.ENV_REC, (string)primeira.CNPJ_EMITENTE, (string)primeira.RAZAO_EMITENTE, (int)primeira.SERIE, (int)primeira.NUMERO));
        // A dhEmi of 09:30 at -03:00 is expected stored as 09:30 on that day, without the offset.
        Assert.Equal(Anteontem.AddHours(9).AddMinutes(30), (DateTime)primeira.EMISSAO);
        Assert.Equal((CnpjEmpresa, "EMPRESA TESTE LTDA", 1234.56m), ((string)primeira.CNPJ_DESTINATARIO, (string)primeira.RAZAO_DESTINATARIO, (decimal)primeira.VLNOTA));
        Assert.Equal(("1352600000501", 55, NFe(chaves[0], "501", Anteontem)), ((string)primeira.NPROT, (int)primeira.MODELO, (string)primeira.FILE_XML));
        Assert.All(notas, n => Assert.Equal(1, (int)n.LOGS));
        // Once the last day is processed, the start date sits at today.
        Assert.Equal(DateTime.Today, DataInicial(16));

        // Desde o primeiro dia outra vez: as chaves já gravadas são ignoradas.
        DataInicial(16, Anteontem);
        // This second pass covers the same two days; the count stays at three, so keys already in
        // NOTA are not inserted again.
        Executar("BAIXAR-NFE-DESTINADAS");

        Assert.Equal(3, Notas().Count);
        Assert.Equal(DateTime.Today, DataInicial(16));
    }

    [Fact]
    public void BaixarCTeDestinadas_insere_o_cte_e_avanca_o_parametro_19()
    {
        var chave = Chave(CnpjFornecedor, 57, 701);
        Entrada(chave, CTe(chave, Ontem));
        // An NF-e in the incoming folder that the CT-e command must skip.
        Entrada(Chave(CnpjFornecedor, 55, 601), NFe(Chave(CnpjFornecedor, 55, 601), "601", Ontem));
        DataInicial(19, Ontem);

        var (codigo, _) = Executar("BAIXAR-CTE-DESTINADAS");

        Assert.Equal(0, codigo);
        var cte = Assert.Single(Notas());
        Assert.Equal((chave, 57, 701, "77888999000100", 150.00m, 1), ((string)cte.CHNFE, (int)cte.MODELO, (int)cte.NUMERO, (string)cte.CNPJ_EMITENTE, (decimal)cte.VLNOTA, (int)cte.LOGS));
        Assert.Equal(DateTime.Today, DataInicial(19));
    }

    [Fact]
    public void Dia_com_falha_segura_a_data_nesse_dia()
    {
        var boa = Chave(CnpjFornecedor, 55, 511);
        Entrada(boa, NFe(boa, "511", Anteontem));
        // The non-numeric nNF makes yesterday's download fail, while the day before succeeds.
        Entrada(Chave(CnpjFornecedor, 55, 512), NFe(Chave(CnpjFornecedor, 55, 512), "sem-numero", Ontem));
        DataInicial(16, Anteontem);

        Executar("BAIXAR-NFE-DESTINADAS");

        Assert.Equal(boa, (string)Assert.Single(Notas()).CHNFE);
        // The date stops at the failed day, so the next run starts there.
        Assert.Equal(Ontem, DataInicial(16));
    }

    [Fact]
    public void Listagem_recusada_interrompe_a_baixa_sem_mover_a_data()
    {
        Entrada(Chave(CnpjFornecedor, 55, 521), NFe(Chave(CnpjFornecedor, 55, 521), "521", Ontem));
        DataInicial(16, Ontem);

        // A wrong API.SENHA makes the key listing fail with HTTP 401. The command still exits 0,
        // inserts nothing and leaves the date at yesterday, and the failure goes to today's error
        // log.
        var (codigo, _) = ExecutarComIni("API.SENHA", "errada", "BAIXAR-NFE-DESTINADAS");

        Assert.Equal(0, codigo);
        Assert.Empty(Notas());
        Assert.Equal(Ontem, DataInicial(16));
        Assert.Contains("HTTP 401", File.ReadLines(LogDeErro).Last(l => l.Contains("Falha ao listar chaves")));
    }
}
