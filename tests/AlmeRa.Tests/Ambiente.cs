/*
 * Shared fixture for every test class. Preparar resets the three Firebird databases and the stub
 * folders, and Executar and its variants start almera.sh through bash and return the exit code and
 * everything printed. Conectar, NFe and Evento let tests insert rows and build the documents the
 * program will read. All state lives in shared databases, in folders and in the INI of the Release
 * output, which is why the assembly turns off test parallelization. Each class calls Preparar in
 * its constructor before a test arranges anything.
 */
using System.Diagnostics;
using Dapper;
using FirebirdSql.Data.FirebirdClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeRa.Tests;

/// <summary>
/// Runs the program through the README's start command (almera.sh) against the local Firebird and
/// the stand-in in stubs/, and reaches their data to arrange and check each case.
/// </summary>
internal static class Ambiente
{
    /// <summary>
    /// The digits match the EMPCGC that Preparar inserts into CADEMP, '11.222.333/0001-81', without
    /// the punctuation.
    /// </summary>
    public const string CnpjEmpresa = "11222333000181"; // API.CNPJ of the INI that almera.sh writes
    public const string CnpjFornecedor = "44555666000177";

    public static readonly string Raiz = LocalizarRaiz();
    public static readonly string Dados = Environment.GetEnvironmentVariable("ALMERA_DADOS") ?? "/var/lib/firebird/3.0/data/almera";
    public static readonly string Stub = Environment.GetEnvironmentVariable("ALMERA_STUB_DADOS") ?? Path.Combine(Raiz, ".run", "stub");
    public static readonly string Saida = Path.Combine(Raiz, "src", "bin", "Release", "net10.0");

    public static string Esist => Path.Combine(Dados, "ESIST.FDB");
    public static string Cafisist => Path.Combine(Dados, "CAFISIST.FDB");
    /// <summary>
    /// There is one DBARQUIVOS database per month, and its name is built from today's yyyyMM, so
    /// tests arrange and check sale files in the current month's database.
    /// </summary>
    public static string DbArquivosDoMes => Path.Combine(Dados, "dbarquivos", $"DBARQUIVOS_{DateTime.Today:yyyyMM}.FDB");
    public static string Armazenados => Path.Combine(Stub, "armazenados");
    public static string Entradas => Path.Combine(Stub, "entradas");
    public static string Relatorios => Path.Combine(Stub, "relatorios");
    /// <summary>
    /// Same name pattern as LogHelper's error file: erro_yyyyMMdd.log in the Logs folder beside the
    /// program in the Release output.
    /// </summary>
    public static string LogDeErro => Path.Combine(Saida, "Logs", $"erro_{DateTime.Today:yyyyMMdd}.log");

    /// <summary>
    /// Lazy, so firebird.sh runs at most once per test process and every later Preparar reuses its
    /// result; if the start failed, each test fails at the first Assert in Preparar.
    /// </summary>
    private static readonly Lazy<bool> Firebird = new(() => Bash(new[] { Path.Combine(Raiz, "scripts", "firebird.sh") }).Codigo == 0);

    /// <summary>
    /// A clean slate: no notes, CC-e, note logs, sales or sale files, today's healthcheck already
    /// done and the downloads starting today, a valid company and empty stand-in folders.
    /// </summary>
    public static void Preparar()
    {
        Assert.True(Firebird.Value, "scripts/firebird.sh falhou");

        using (var esist = Conectar(Esist))
        {
            // NOTACCE and NOTALOG rows hold a NOTA_ID, so they are deleted before NOTA.
            esist.Execute("DELETE FROM NOTACCE");
            esist.Execute("DELETE FROM NOTALOG");
            esist.Execute("DELETE FROM NOTA");
            // There is no WHERE, so every PARAMETRO row gets today; this is how the healthcheck
            // day and each download start date all become today.
            esist.Execute("UPDATE PARAMETRO SET VALOR = CURRENT_DATE");
        }

        using (var cafisist = Conectar(Cafisist))
        {
            cafisist.Execute("DELETE FROM VEND");
            cafisist.Execute("DELETE FROM CADEMP");
            // EMPCOD 7 is the erpCodigo that ProgramaTests expects in the healthcheck report.
            cafisist.Execute("INSERT INTO CADEMP (EMPCOD, EMPNOME, EMPCGC, E4_BI_APELIDO_EMPRESA) VALUES (7, 'EMPRESA TESTE LTDA', '11.222.333/0001-81', 'TESTE')");
        }

        using (var arquivos = Conectar(DbArquivosDoMes))
            arquivos.Execute("DELETE FROM VEND_ARQUIVOS");

        // Each folder is deleted with its content and created again empty, so tests can count the
        // files in it.
        foreach (var pasta in new[] { Armazenados, Entradas, Relatorios })
        {
            if (Directory.Exists(pasta))
                Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
        }
    }

    /// <summary>
    /// ./almera.sh with the given arguments: its exit code and everything it printed.
    /// </summary>
    public static (int Codigo, string Saida) Executar(params string[] args)
        => Bash(new[] { Path.Combine(Raiz, "almera.sh") }.Concat(args).ToArray());

    /// <summary>
    /// Runs the program with one INI key (SECAO.CHAVE) changed, then puts the INI back as it was.
    /// </summary>
    public static (int Codigo, string Saida) ExecutarComIni(string chave, string valor, params string[] args)
    {
        var ini = Path.Combine(Saida, "AlmeRa.ini");
        // almera.sh writes the INI into the output folder, so a HELP run creates the file when it
        // is not there yet.
        if (!File.Exists(ini))
            Executar("HELP");

        var original = File.ReadAllText(ini);
        var secao = "";
        try
        {
            // Lines are rewritten in order, with secao holding the last [SECTION] header seen, so
            // each line is tested as SECTION.line. For chave "API.SENHA" and valor "errada", the
            // line SENHA=x under [API] reads "API.SENHA=x", matches "API.SENHA=" and is written as
            // SENHA=errada. Text up to and including the first '=' is kept, and '\r' is dropped
            // from every line.
            File.WriteAllLines(ini, original.Split('\n').Select(l => l.TrimEnd('\r')).Select(l =>
            {
                if (l.StartsWith('['))
                    secao = l.Trim('[', ']');
                return $"{secao}.{l}".StartsWith(chave + "=") ? l[..(l.IndexOf('=') + 1)] + valor : l;
            }));
            return Executar(args);
        }
        finally
        {
            // The original text is written back even when the run throws, so later tests see the
            // INI as it was.
            File.WriteAllText(ini, original);
        }
    }

    /// <summary>
    /// ./almera.sh with one environment variable set for it and the program.
    /// </summary>
    public static (int Codigo, string Saida) ExecutarCom(string variavel, string valor, params string[] args)
    {
        // The variable is set in this test process, so bash and the program it starts inherit it;
        // it is cleared afterwards so no later run sees it.
        Environment.SetEnvironmentVariable(variavel, valor);
        try
        {
            return Executar(args);
        }
        finally
        {
            Environment.SetEnvironmentVariable(variavel, null);
        }
    }

    public static FbConnection Conectar(string banco)
        => new(new FbConnectionStringBuilder
        {
            DataSource = "localhost",
            Database = banco,
            UserID = "SYSDBA",
            Password = "masterkey",
            Charset = "ISO8859_1"
        }.ToString());

    /// <summary>
    /// A 44-digit access key of the given issuer, model and number.
    /// </summary>
    public static string Chave(string cnpj, int modelo, int numero)
        => $"35{DateTime.Today:yyMM}{cnpj}{modelo:00}001{numero:000000000}1{numero:00000000}0";

    /// <summary>
    /// The key normally comes from Chave. For Chave(CnpjFornecedor, 55, 501) it is 35, today's
    /// yyMM, the 14 CNPJ digits, 55, 001, 000000501, 1, 00000501 and 0, which is 44 digits. nNF is
    /// numero as given, and nProt is 1352600000 followed by numero, so 501 gives 1352600000501.
    /// </summary>
    public static string NFe(string chave, string numero, DateTime emissao, string cnpjEmitente = CnpjFornecedor)
        => $"<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{chave}\" versao=\"4.00\">"
         + $"<ide><mod>55</mod><serie>2</serie><nNF>{numero}</nNF><dhEmi>{emissao:yyyy-MM-dd}T09:30:00-03:00</dhEmi></ide>"
         + $"<emit><CNPJ>{cnpjEmitente}</CNPJ><xNome>Fornecedor Ltda</xNome><enderEmit><xLgr>Rua A</xLgr></enderEmit></emit>"
         + $"<dest><CNPJ>{CnpjEmpresa}</CNPJ><xNome>Empresa Teste Ltda</xNome></dest>"
         + "<total><ICMSTot><vProd>1000.00</vProd><vNF>1234.56</vNF></ICMSTot></total></infNFe></NFe>"
         + $"<protNFe><infProt><chNFe>{chave}</chNFe><nProt>1352600000{numero}</nProt></infProt></protNFe></nfeProc>";

    /// <summary>
    /// Id joins ID, the event type, the key and the sequence in two digits, so sequence 1 ends the
    /// Id in 01.
    /// </summary>
    public static string Evento(string chave, string tipoEvento, int sequencia)
        => $"<procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><evento><infEvento Id=\"ID{tipoEvento}{chave}{sequencia:00}\">"
         + $"<chNFe>{chave}</chNFe><tpEvento>{tipoEvento}</tpEvento><nSeqEvento>{sequencia}</nSeqEvento></infEvento></evento></procEventoNFe>";

    private static (int Codigo, string Saida) Bash(string[] args)
    {
        // Both streams are redirected and read asynchronously before waiting, so a child that
        // fills one pipe cannot block while the test waits. The returned text is all of stdout
        // followed by all of stderr, not interleaved.
        var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        using var processo = Process.Start(psi)!;
        var saida = processo.StandardOutput.ReadToEndAsync();
        var erro = processo.StandardError.ReadToEndAsync();
        // After ten minutes the whole process tree, bash and the program, is killed and the test
        // fails with TimeoutException.
        if (!processo.WaitForExit(TimeSpan.FromMinutes(10)))
        {
            processo.Kill(true);
            throw new TimeoutException($"{string.Join(' ', args)} não terminou em 10 minutos.");
        }

        return (processo.ExitCode, saida.Result + erro.Result);
    }

    private static string LocalizarRaiz()
    {
        var pasta = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the folder of the test binaries to the first ancestor that contains
        // almera.sh; every other path hangs from that folder.
        while (pasta is not null && !File.Exists(Path.Combine(pasta.FullName, "almera.sh")))
            pasta = pasta.Parent;
        return pasta?.FullName ?? throw new DirectoryNotFoundException("almera.sh não encontrado acima da pasta dos testes.");
    }
}
