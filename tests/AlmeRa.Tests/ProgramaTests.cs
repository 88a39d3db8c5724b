/*
 * Each test runs almera.sh after Preparar and checks the exit code and the printed text: 0 for
 * HELP or no argument, 1 for an unknown command, 99 when the log cannot be written. The
 * healthcheck tests clear PARAMETRO 21, the day of the last report, and run a command. They then
 * compare the report files in the stub's relatorios folder with that date.
 */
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

        // A data da versão não depende da cultura da máquina (ar-SA usa outro calendário).
        var outraCultura = Ambiente.ExecutarCom("LC_ALL", "ar_SA.UTF-8", "HELP");
        Assert.Equal(0, outraCultura.Codigo);
        Assert.Contains("Guia de comandos suportados:", outraCultura.Saida);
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
    public void Falha_com_o_log_indisponivel_termina_com_99()
    {
        // The Logs folder of the output is moved aside and replaced by an empty file of that name,
        // so the Directory.CreateDirectory call in LogHelper fails. The finally removes the file
        // and moves the real folder back.
        var logs = Path.Combine(Ambiente.Saida, "Logs");
        var guardados = logs + ".guardados";
        if (Directory.Exists(logs))
            Directory.Move(logs, guardados);
        Directory.CreateDirectory(Ambiente.Saida);
        File.WriteAllText(logs, "");
        try
        {
            Assert.Equal(99, Ambiente.Executar("ENVIAR-NFE-EMITIDAS").Codigo);
        }
        finally
        {
            File.Delete(logs);
            if (Directory.Exists(guardados))
                Directory.Move(guardados, logs);
        }
    }

    [Fact]
    public void Healthcheck_e_reportado_uma_vez_por_dia()
    {
        using var esist = Ambiente.Conectar(Ambiente.Esist);
        // A null ID 21 means no report has been sent today, so the next command sends one.
        esist.Execute("UPDATE PARAMETRO SET VALOR = NULL WHERE ID = 21");

        Ambiente.Executar("BAIXAR-CTE-DESTINADAS");

        using (var relatorio = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Ambiente.Relatorios)))))
        {
            Assert.Equal(Ambiente.CnpjEmpresa, relatorio.RootElement.GetProperty("cnpj").GetString());
            // erpCodigo is the EMPCOD 7 that Preparar inserts into CADEMP.
            Assert.Equal(7, relatorio.RootElement.GetProperty("erpCodigo").GetInt32());
            Assert.Equal("HEALTHCHECK-DIARIO", relatorio.RootElement.GetProperty("comando").GetString());
        }
        Assert.Equal(DateTime.Today, esist.QuerySingle<DateTime?>("SELECT VALOR FROM PARAMETRO WHERE ID = 21"));

        // A second run on the same day finds ID 21 at today and writes no report.
        Ambiente.Executar("BAIXAR-CTE-DESTINADAS");

        Assert.Single(Directory.GetFiles(Ambiente.Relatorios));

        // Um certificado em que o programa não confia (um intermediário na rede) não leva o
        // relatório ao HTTP em texto puro.
        esist.Execute("UPDATE PARAMETRO SET VALOR = NULL WHERE ID = 21");
        var certificado = Path.Combine(Ambiente.Stub, "controle.crt");
        var confiavel = File.ReadAllText(certificado);
        // With an empty controle.crt no report arrives and ID 21 stays null, so the next run tries
        // again.
        File.WriteAllText(certificado, "");
        try
        {
            Ambiente.Executar("BAIXAR-CTE-DESTINADAS");
        }
        finally
        {
            File.WriteAllText(certificado, confiavel);
        }

        Assert.Single(Directory.GetFiles(Ambiente.Relatorios));
        Assert.Null(esist.QuerySingle<DateTime?>("SELECT VALOR FROM PARAMETRO WHERE ID = 21"));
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
