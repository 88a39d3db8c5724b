/*
 * Provides NFe data access on the ESIST connection. It lists issued and cancelled notes that are
 * still pending, records attempts, updates status in batches, looks up an id by access key and
 * inserts entries. Every command joins the unit of work's current transaction.
 */
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Domain.Models;
using AlmeRa.Domain.Queries.SQL.ESIST;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace AlmeRa.Database.Repository.ESIST
{
    public sealed class NFeRepository : INFeRepository
    {
        private readonly DbConnection _connection;
        private readonly IUnitOfWorkFirebird _uow;

        public NFeRepository(
            [FromKeyedServices("ESIST")] DbConnection connection,
            [FromKeyedServices("ESIST")] IUnitOfWorkFirebird uow)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        }


        /// <summary>
        /// Rows are filtered by the issuer CNPJ and capped by the limit. Buffering materializes
        /// them before the connection is reused.
        /// </summary>
        public IEnumerable<NFe> ListarNFeEmitidasPendentesDeGuardaNoPlugStorage(
        int limiteNotas, string cnpjEmitente)
        {
            return _connection.Query<NFe>(
                NFeQueries.ListarNFeEmitidasPendentesDeGuardaNoPlugStorage(),
                new { Limite = limiteNotas, Cnpj = cnpjEmitente },
                transaction: _uow.CurrentTransaction(),
                buffered: true
            );
        }

        public IEnumerable<NFe> ListarNFeCanceladasPendentesDeGuardaNoPlugStorage(
            int limiteNotas, string cnpjEmitente)
        {
            return _connection.Query<NFe>(
                NFeQueries.ListarNFeCanceladasPendentesDeGuardaNoPlugStorage(),
                new { Limite = limiteNotas, Cnpj = cnpjEmitente },
                transaction: _uow.CurrentTransaction(),
                buffered: true
            );
        }

        /// <summary>
        /// Erro may be null. It is passed as-is with the id.
        /// </summary>
        public void MarcarTentativaIncrementando(int id, string erro = null)
        {
            _connection.Execute(
                NFeQueries.MarcarTentativaIncrementando(),
                new { Id = id, Erro = erro },
                transaction: _uow.CurrentTransaction()
            );
        }

        /// <summary>
        /// A null or empty id set returns without touching the database. Dapper expands the array
        /// into one parameter per element.
        /// </summary>
        public void AtualizarStatus(IEnumerable<int> ids, int status, string erro = null)
        {
            if (ids is null) return;
            // An array is reused as-is. Any other sequence is enumerated once into an array, so
            // the length check and the query see the same values.
            var idArr = ids as int[] ?? ids.ToArray();
            if (idArr.Length == 0) return;

            if (erro is null)
            {
                _connection.Execute(
                    NFeQueries.AtualizarStatusSemErro(),
                    new { Ids = idArr, Status = status },
                    transaction: _uow.CurrentTransaction()
                );
            }
            else
            {
                _connection.Execute(
                    NFeQueries.AtualizarStatusComErro(),
                    new { Ids = idArr, Status = status, Erro = erro },
                    transaction: _uow.CurrentTransaction()
                );
            }
        }



        /// <summary>
        /// This returns 0 when no row matches the key.
        /// </summary>
        public int ObterIdPorChave(string chnfe)
        {
            return _connection.QueryFirstOrDefault<int>(
                NFeQueries.ObterIdPorChave(),
                new { CHNFE = chnfe },
                transaction: _uow.CurrentTransaction()
            );

        }

        /// <summary>
        /// Parameters are typed explicitly. Both company names are uppercased, and null names or a
        /// null XML become empty strings. QuerySingle throws unless the insert returns exactly one
        /// id.
        /// </summary>
        public int InsertEntradaDocumentoReturningId(NFe doc)
        {
            var p = new DynamicParameters();
            p.Add("TPAMB", doc.TpAmb, DbType.Int32);
            p.Add("CNPJ_EMITENTE", doc.CnpjEmitente, DbType.String);
            p.Add("SERIE", doc.Serie, DbType.Int32);
            p.Add("NUMERO", doc.Numero, DbType.Int32);
            p.Add("EMISSAO", doc.Emissao, DbType.DateTime);
            p.Add("CNPJ_DEST", doc.CnpjDestinatario, DbType.String);
            p.Add("RAZAO_DEST", (doc.RazaoDestinatario ?? "").ToUpper(), DbType.String);
            p.Add("VLNOTA", doc.ValorNota, DbType.Decimal);
            p.Add("CHNFE", doc.ChaveAcesso, DbType.String);
            p.Add("NREC", doc.NRec, DbType.String);
            p.Add("NPROT", doc.NProt, DbType.String);
            p.Add("MODELO", doc.Modelo, DbType.Int32);
            p.Add("RAZAO_EMIT", (doc.RazaoEmitente ?? "").ToUpper(), DbType.String);
            p.Add("XML", doc.Xml ?? "", DbType.String);

            return _connection.QuerySingle<int>(
                NFeQueries.InsertEntradaReturningId(),
                p,
                transaction: _uow.CurrentTransaction());
        }
    }
}
