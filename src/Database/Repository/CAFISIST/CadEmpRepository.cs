/*
 * Reads company identification values from the CAFISIST database, running each query inside the
 * unit of work's current transaction. Text results go through one helper that trims them and
 * replaces null or blank values with a fixed placeholder. The integer code gets no placeholder.
 */
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.CAFISIST;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data.Common;
using AlmeRa.Domain.Queries.SQL.CAFISIST;

namespace AlmeRa.Database.Repository.CAFISIST
{
    internal sealed class CadEmpRepository : ICadEmpRepository
    {
        /// <summary>
        /// Returned whenever a text query yields no row or only whitespace.
        /// </summary>
        private const string FallbackTexto = "Não identificado";
        private readonly DbConnection _connection;
        private readonly IUnitOfWorkFirebird _uow;
        public CadEmpRepository(
        [FromKeyedServices("CAFISIST")] DbConnection connection, [FromKeyedServices("CAFISIST")] IUnitOfWorkFirebird uow)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        }

        public string ApelidoEmpresa()
        {
            return SafeStringQuery(CadEmpQueries.ApelidoEmpresa());
        }

        public string RazaoSocialEmpresa()
        {
            return SafeStringQuery(CadEmpQueries.RazaoSocialEmpresa());
        }

        public string CNPJEmpresa()
        {
            return SafeStringQuery(CadEmpQueries.CnpjEmpresa());
        }

        /// <summary>
        /// This returns 0 when no row is found, because that is the default of int.
        /// </summary>
        public int EmpCodEmpresa()
        {
            return _connection.QueryFirstOrDefault<int>(CadEmpQueries.EmpCodEmpresa(), transaction: _uow.CurrentTransaction()
            );
        }

        /// <summary>
        /// For example, "  ACME " becomes "ACME", while null or "   " becomes "Não identificado".
        /// </summary>
        private string SafeStringQuery(string sql)
        {
            var result = _connection.QueryFirstOrDefault<string>(sql, transaction: _uow.CurrentTransaction()
            );

            return string.IsNullOrWhiteSpace(result)
                ? FallbackTexto
                : result.Trim();
        }
    }
}
