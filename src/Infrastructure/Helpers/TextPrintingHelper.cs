/*
 * Every public method sends its lines through Escrever, which sets the console colour for one
 * WriteLine and then puts back the colour that was there before. The banners frame their text with
 * the Linha rule and stamp the local time. The closing banner turns red instead of cyan when the
 * run failed.
 */
namespace AlmeRa.Infrastructure.Helpers;

/// <summary>
/// Console output of the program: opening banner, titled messages coloured by outcome, the help
/// text and the closing banner.
/// </summary>
public static class TextPrintingHelper
{
    private const string Linha = "==========================================================================";

    public static void Inicio(string versao)
    {
        Escrever(ConsoleColor.Cyan, Linha);
        Escrever(ConsoleColor.Cyan, $" AlmeRa - Guarda de documentos fiscais (PlugStorage/Nota Segura) | Versão {versao}");
        Escrever(ConsoleColor.Cyan, $" Início: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        Escrever(ConsoleColor.Cyan, Linha);
    }

    /// <summary>
    /// Green when sucesso is true, red otherwise.
    /// </summary>
    public static void SimplesMensagem(string titulo, string mensagem, bool sucesso)
        => Escrever(sucesso ? ConsoleColor.Green : ConsoleColor.Red, $"[{titulo}] {mensagem}");

    public static void SimplesMensagemAtencao(string titulo, string mensagem)
        => Escrever(ConsoleColor.Yellow, $"[{titulo}] {mensagem}");

    public static void SimplesMensagemHelp(string cabecalho, string guia)
    {
        Escrever(ConsoleColor.Yellow, cabecalho);
        // The plain WriteLine leaves one blank line, in the current colour, between the header and
        // the guide.
        Console.WriteLine();
        Escrever(ConsoleColor.Gray, guia);
    }

    public static void Encerramento(bool sucesso)
    {
        var cor = sucesso ? ConsoleColor.Cyan : ConsoleColor.Red;
        Escrever(cor, Linha);
        Escrever(cor, $" Encerrado em {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        Escrever(cor, Linha);
    }

    /// <summary>
    /// Restoring anterior after each line keeps a colour from leaking into later output, including
    /// text written elsewhere with plain Console.WriteLine.
    /// </summary>
    private static void Escrever(ConsoleColor cor, string texto)
    {
        var anterior = Console.ForegroundColor;
        Console.ForegroundColor = cor;
        Console.WriteLine(texto);
        Console.ForegroundColor = anterior;
    }
}
