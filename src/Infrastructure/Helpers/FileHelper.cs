using System.Data.Common;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using FirebirdSql.Data.FirebirdClient;

namespace AlmeRa.Infrastructure.Helpers;

/// <summary>
/// Reads and writes the INI file beside the program and builds the Firebird connection strings of
/// ESIST, CAFISIST and the monthly DBARQUIVOS files from it.
/// </summary>
public sealed class FileHelper : IFileHelper
{
    /// <summary>
    /// Each value is also the INI section that holds that database's server and file.
    /// </summary>
    public enum SistemaBd
    {
        ESIST,
        CAFISIST
    }

    private const string NomeIni = "AlmeRa.ini";

    // Todas as seções e chaves lidas pelo programa, com o valor gravado quando o INI é criado.
    private static readonly (string Secao, string Chave, string Padrao)[] ChavesIni =
    {
        ("ESIST", "SERVIDOR", "localhost"),
        ("ESIST", "BANCO", ""),
        ("ESIST", "USUARIO", ""),
        ("ESIST", "SENHA", ""),
        ("CAFISIST", "SERVIDOR", "localhost"),
        ("CAFISIST", "BANCO", ""),
        ("CAFISIST", "USUARIO", ""),
        ("CAFISIST", "SENHA", ""),
        ("DBARQUIVOS", "SERVIDOR", "localhost"),
        ("DBARQUIVOS", "PASTA", ""),
        ("DBARQUIVOS", "USUARIO", ""),
        ("DBARQUIVOS", "SENHA", ""),
        ("API", "URL", ""),
        ("API", "EMAIL", ""),
        ("API", "SENHA", ""),
        ("API", "CNPJ", "")
    };

    private readonly ILogHelper _log;

    public FileHelper(ILogHelper log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public string GetIniPath() => Path.Combine(AppContext.BaseDirectory, NomeIni);

    public bool FileIniExists() => File.Exists(GetIniPath());

    /// <summary>
    /// Creates the INI with every section and key when it is missing; an existing file is left as
    /// it is.
    /// </summary>
    public string EnsureIniExists()
    {
        var iniPath = GetIniPath();
        if (File.Exists(iniPath))
            return iniPath;

        foreach (var (secao, chave, padrao) in ChavesIni)
            WriteValue(secao, chave, padrao, iniPath);

        _log.LogWarnAsync("Arquivo INI criado com valores padrão", new { IniPath = iniPath }, "NotaSegura");
        return iniPath;
    }

    /// <summary>
    /// Section and key are matched ignoring case; lines starting with ';' or '#' are comments.
    /// </summary>
    public string ReadValue(string section, string key, string filePath, string defaultValue = "")
    {
        if (!File.Exists(filePath))
            return defaultValue;

        var linhas = File.ReadAllLines(filePath);
        var (_, linhaChave) = LocalizarChave(linhas, section, key);
        return linhaChave < 0 ? defaultValue : linhas[linhaChave][(linhas[linhaChave].IndexOf('=') + 1)..].Trim();
    }

    /// <summary>
    /// Replaces the key in its section, adds it at the end of the section, or adds the section at
    /// the end of the file.
    /// </summary>
    public void WriteValue(string section, string key, string value, string filePath)
    {
        var linhas = File.Exists(filePath) ? File.ReadAllLines(filePath).ToList() : new List<string>();
        var (fimSecao, linhaChave) = LocalizarChave(linhas, section, key);

        if (linhaChave >= 0)
            linhas[linhaChave] = $"{key}={value}";
        else if (fimSecao >= 0)
            linhas.Insert(fimSecao, $"{key}={value}");
        else
        {
            if (linhas.Count > 0)
                linhas.Add(string.Empty);
            linhas.Add($"[{section}]");
            linhas.Add($"{key}={value}");
        }

        File.WriteAllLines(filePath, linhas);
    }

    /// <summary>
    /// Returns the line after the last key of the section (-1 when the section is missing) and the
    /// line of the key (-1 when it is missing).
    /// </summary>
    private static (int FimSecao, int LinhaChave) LocalizarChave(IReadOnlyList<string> linhas, string section, string key)
    {
        int fimSecao = -1;
        bool naSecao = false;

        for (int i = 0; i < linhas.Count; i++)
        {
            var linha = linhas[i].Trim();
            if (linha.StartsWith('[') && linha.EndsWith(']'))
            {
                naSecao = string.Equals(linha[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!naSecao || linha.Length == 0 || linha.StartsWith(';') || linha.StartsWith('#'))
                continue;

            fimSecao = i + 1;
            var igual = linha.IndexOf('=');
            if (igual > 0 && string.Equals(linha[..igual].Trim(), key, StringComparison.OrdinalIgnoreCase))
                return (fimSecao, i);
        }

        // Uma seção sem chaves recebe a nova chave logo abaixo do cabeçalho.
        if (fimSecao < 0)
        {
            for (int i = 0; i < linhas.Count; i++)
                if (string.Equals(linhas[i].Trim(), $"[{section}]", StringComparison.OrdinalIgnoreCase))
                    return (i + 1, -1);
        }

        return (fimSecao, -1);
    }

    public string BuildConnectionString(
        SistemaBd sistema,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true)
    {
        var iniPath = GetIniPath();
        var secao = sistema.ToString();
        var banco = ReadValue(secao, "BANCO", iniPath);
        if (string.IsNullOrWhiteSpace(banco))
            throw new InvalidOperationException($"Banco {secao} não configurado: informe {secao}.BANCO em {iniPath}.");

        return MontarConnectionString(ReadValue(secao, "SERVIDOR", iniPath, "localhost"), banco, user, password, charset, validateFile);
    }

    public string ResolveDbArquivosPathByDate(DateTime data) => ResolveDbArquivosPathByYearMonth(data.Year, data.Month);

    /// <summary>
    /// One file per month in the DBARQUIVOS.PASTA folder, named DBARQUIVOS_yyyyMM.FDB.
    /// </summary>
    public string ResolveDbArquivosPathByYearMonth(int ano, int mes)
    {
        var iniPath = GetIniPath();
        var pasta = ReadValue("DBARQUIVOS", "PASTA", iniPath);
        if (string.IsNullOrWhiteSpace(pasta))
            throw new InvalidOperationException($"Pasta do DBARQUIVOS não configurada: informe DBARQUIVOS.PASTA em {iniPath}.");

        return Path.Combine(pasta, $"DBARQUIVOS_{ano:D4}{mes:D2}.FDB");
    }

    public string BuildDbArquivosConnectionStringByDate(
        DateTime data,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true)
        => BuildDbArquivosConnectionStringByYearMonth(data.Year, data.Month, user, password, charset, validateFile);

    public string BuildDbArquivosConnectionStringByYearMonth(
        int ano,
        int mes,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true)
        => MontarConnectionString(
            ReadValue("DBARQUIVOS", "SERVIDOR", GetIniPath(), "localhost"),
            ResolveDbArquivosPathByYearMonth(ano, mes),
            user, password, charset, validateFile);

    public DbConnection CreateDbArquivosConnectionByDate(
        DateTime data,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true)
        => new FbConnection(BuildDbArquivosConnectionStringByDate(data, user, password, charset, validateFile));

    public DbConnection CreateDbArquivosConnectionByYearMonth(
        int ano,
        int mes,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true)
        => new FbConnection(BuildDbArquivosConnectionStringByYearMonth(ano, mes, user, password, charset, validateFile));

    private static string MontarConnectionString(string servidor, string banco, string user, string password, string charset, bool validateFile)
    {
        if (validateFile && !File.Exists(banco))
            throw new FileNotFoundException($"Banco de dados não encontrado: {banco}", banco);

        return new FbConnectionStringBuilder
        {
            DataSource = string.IsNullOrWhiteSpace(servidor) ? "localhost" : servidor,
            Database = banco,
            UserID = user,
            Password = password,
            Charset = charset
        }.ToString();
    }
}
