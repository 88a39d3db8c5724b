/*
 * Firebird SQL that reads one company field each from CADEMP; FIRST 1 with no ORDER BY means that,
 * if the table has several rows, the database decides which row answers.
 */
namespace AlmeRa.Domain.Queries.SQL.CAFISIST
{
    public static class CadEmpQueries
    {
        public static string ApelidoEmpresa() => @"
            SELECT FIRST 1 E4_BI_APELIDO_EMPRESA
              FROM CADEMP;
        ";

        public static string RazaoSocialEmpresa() => @"
            SELECT FIRST 1 EMPNOME
              FROM CADEMP;
        ";

        public static string CnpjEmpresa() => @"
            SELECT FIRST 1 EMPCGC
              FROM CADEMP;
        ";

        public static string EmpCodEmpresa() => @"
            SELECT FIRST 1 EMPCOD
              FROM CADEMP;
        ";
    }
}
