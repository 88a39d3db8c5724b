using System.Text.Json;
using Dapper;

namespace AlmeRa.Tests;

/// <summary>
/// The command guide and its exit codes, and the daily healthcheck that runs before every command.
/// </summary>
public class ProgramaTests
{
    public ProgramaTests() => Ambiente.Preparar();

    [Fact]
    public void Help_e_execucao_sem_argumento_exibem_o_guia_e_terminam_com_0()
    {
        var help = Ambiente.Executar("HELP");
        Assert.Equal(0, help.Codigo);
        Assert.Contains("Guia de comandos suportados:", help.Saida);
        Assert.Contains("BAIXAR-CTE-DESTINADAS", help.Saida);

        var semArgumento = Ambiente.Executar();
        Assert.Equal(0, semArgumento.Codigo);
        Assert.Contains("Nenhum argumento foi informado.", semArgumento.Saida);
    }

    [Fact]
    public void Comando_desconhecido_exibe_o_erro_e_o_guia_e_termina_com_1()
    {
        var (codigo, saida) = Ambiente.Executar("XPTO");

        Assert.Equal(1, codigo);
        Assert.Contains("Comando 'XPTO' não identificado", saida);
        Assert.Contains("Guia de comandos suportados:", saida);
    }

    [Fact]
    public void Healthcheck_e_reportado_uma_vez_por_dia()
    {
        using var esist = Ambiente.Conectar(Ambiente.Esist);
        esist.Execute("UPDATE PARAMETRO SET VALOR = NULL WHERE ID = 21");

        Ambiente.Executar("BAIXAR-CTE-DESTINADAS");

        using (var relatorio = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Ambiente.Relatorios)))))
        {
            Assert.Equal(Ambiente.CnpjEmpresa, relatorio.RootElement.GetProperty("cnpj").GetString());
            Assert.Equal(7, relatorio.RootElement.GetProperty("erpCodigo").GetInt32());
            Assert.Equal("HEALTHCHECK-DIARIO", relatorio.RootElement.GetProperty("comando").GetString());
        }
        Assert.Equal(DateTime.Today, esist.QuerySingle<DateTime?>("SELECT VALOR FROM PARAMETRO WHERE ID = 21"));

        Ambiente.Executar("BAIXAR-CTE-DESTINADAS");

        Assert.Single(Directory.GetFiles(Ambiente.Relatorios));
    }

    [Fact]
    public void Healthcheck_com_cnpj_sem_14_digitos_nao_reporta_nem_marca_o_dia()
    {
        using var esist = Ambiente.Conectar(Ambiente.Esist);
        esist.Execute("UPDATE PARAMETRO SET VALOR = NULL WHERE ID = 21");
        using (var cafisist = Ambiente.Conectar(Ambiente.Cafisist))
            cafisist.Execute("UPDATE CADEMP SET EMPCGC = '11.222.333/0001-8'");

        Ambiente.Executar("BAIXAR-CTE-DESTINADAS");

        Assert.Empty(Directory.GetFiles(Ambiente.Relatorios));
        Assert.Null(esist.QuerySingle<DateTime?>("SELECT VALOR FROM PARAMETRO WHERE ID = 21"));
    }
}
