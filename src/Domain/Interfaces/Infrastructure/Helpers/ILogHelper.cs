using System.Threading.Tasks;

namespace AlmeRa.Domain.Interfaces.Infrastructure.Helpers;

public interface ILogHelper
{
    /// <summary>
    /// conteudo is any object; modulo defaults to NotaSegura, the same for every level.
    /// </summary>
    Task LogInfoAsync(string titulo, object conteudo, string modulo = "NotaSegura");
    Task LogWarnAsync(string titulo, object conteudo, string modulo = "NotaSegura");
    Task LogErrorAsync(string titulo, object conteudo, string modulo = "NotaSegura");
}
