/*
 * Company lookups that return three text values and one integer code.
 */
using AlmeRa.Domain.Interfaces.Database;

namespace AlmeRa.Domain.Interfaces.Database.Repository.CAFISIST
{
    public interface ICadEmpRepository
    {
        string ApelidoEmpresa();
        string RazaoSocialEmpresa();
        string CNPJEmpresa();
        int EmpCodEmpresa();
    }
}
