/*
 * Reads and writes parameter rows in the ESIST database. A document model text is mapped to a
 * parameter id, which is used for the PlugStorage start date. The healthcheck timestamp is also
 * read and recorded. Every command joins the unit of work's current transaction.
 */
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Domain.Queries.SQL.ESIST;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data.Common;

namespace AlmeRa.Database.Repository.ESIST
{
    public class ParametroRepository : IParametroRepository
    {
        private readonly DbConnection _connection;
        private readonly IUnitOfWorkFirebird _uow;
        public ParametroRepository(
        [FromKeyedServices("ESIST")] DbConnection connection,
        [FromKeyedServices("ESIST")] IUnitOfWorkFirebird uow)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        }

        /// <summary>
        /// If no row matches, this returns DateTime.MinValue.
        /// </summary>
        public DateTime ObterDataInicialParaBaixaPlugStorage(string modeloPlug)
        {
            //16 NFe, 19 CTe
            int parametroId = MapParametroIdPorModelo(modeloPlug);
            return _connection.QueryFirstOrDefault<DateTime>(
                ParametroQueries.ObterDataInicialParaBaixaXML(),
                new { Id = parametroId },
                transaction: _uow.CurrentTransaction()
            );
        }

        public void AtualizarDataInicialParaBaixarXML(string modeloPlug, string dataIso)
        {
            int parametroId = MapParametroIdPorModelo(modeloPlug);
            // The date is sent as the given string, unparsed.
            _connection.Execute(ParametroQueries.AtualizarDataInicialParaBaixarXMLPorId(), new { Id = parametroId, Data = dataIso }, transaction: _uow.CurrentTransaction());
        }

        private static int MapParametroIdPorModelo(string modeloPlug)
        {
            if (string.IsNullOrWhiteSpace(modeloPlug))
                throw new ArgumentException("modeloPlug é obrigatório.", nameof(modeloPlug));

            // The input is trimmed and lowercased first. For example, " NFe " becomes "nfe" and
            // maps to 16, and "57" maps to 19. Blank input throws ArgumentException, and any other
            // value throws ArgumentOutOfRangeException.
            return modeloPlug.Trim().ToLowerInvariant() switch
            {
                "nfe" or "55" => 16,
                "cte" or "57" => 19,
                _ => throw new ArgumentOutOfRangeException(nameof(modeloPlug), $"Modelo inválido: {modeloPlug}.")
            };
        }

        public DateTime ObterDataUltimoHealthcheckDravavanControleAlmeRa()
        {
            // When no row exists, the result is DateTime.MinValue.
            return _connection.QueryFirstOrDefault<DateTime>(
                ParametroQueries.ObterSqlDataUltimoHealthcheckDravavanControleAlmeRa(),
                transaction: _uow.CurrentTransaction()
            );
        }

        public void RegistrarHealthcheckDravavanControleAlmeRa()
        {
            // No parameters are sent, so the query text alone decides what is written.
            _connection.Execute(
                ParametroQueries.ObterSqlRegistrarHealthcheckDravavanControleAlmeRa(),
                transaction: _uow.CurrentTransaction()
            );
        }
    }
}
