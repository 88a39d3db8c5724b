/*
 * Provides NFC-e data access on the CAFISIST connection: it lists pending documents, records
 * attempts and updates their status, all within the shared unit of work. The XML is fetched
 * differently. It uses a separate, date-selected Firebird connection built from the INI's
 * DBARQUIVOS credentials, reads the BLOB in chunks and decodes it to text.
 */
using AlmeRa.Domain.Entities.CAFISIST;
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.CAFISIST;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlmeRa.Domain.Queries.SQL.CAFISIST;

namespace AlmeRa.Database.Repository.CAFISIST
{
    public sealed class NFCeRepository : INFCeRepository
    {
        private readonly DbConnection _connection;
        private readonly IUnitOfWorkFirebird _uow;
        private readonly IFileHelper _fileHelper;
        public NFCeRepository(
        [FromKeyedServices("CAFISIST")] DbConnection connection,
        [FromKeyedServices("CAFISIST")] IUnitOfWorkFirebird uow, IFileHelper fileHelper)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _uow = uow ?? throw new ArgumentNullException(nameof(uow));
            _fileHelper = fileHelper ?? throw new ArgumentNullException(nameof(fileHelper));
        }

        /// <summary>
        /// With buffered set to true, all rows are read before returning, which frees the shared
        /// connection for the next command.
        /// </summary>
        public IEnumerable<NFCe> ListarNFCePendentesDeGuardaNoPlugStorage(int limite)
        {
            return _connection.Query<NFCe>(
                NFCeQueries.ListarNFCePendentesDeGuardaNoPlugStorage(),
                new { Limite = limite },
                transaction: _uow.CurrentTransaction(),
                buffered: true
            );
        }

        /// <summary>
        /// A sale is identified by the pair of sale number and register number.
        /// </summary>
        public void MarcarTentativaIncrementando(int nVenda, int nCaixa)
        {
            _connection.Execute(
                NFCeQueries.MarcarTentativaIncrementando(),
                new { NVenda = nVenda, NCaixa = nCaixa },
                transaction: _uow.CurrentTransaction());
        }

        /// <summary>
        /// Only null selects the query without an error. An empty string still goes to the query
        /// that writes Erro.
        /// </summary>
        public void AtualizarStatus(int nVenda, int nCaixa, int status, string erro = null)
        {
            if (erro is null)
            {
                _connection.Execute(
                    NFCeQueries.AtualizarStatusSemErro(),
                    new { NVenda = nVenda, NCaixa = nCaixa, Status = status },
                    transaction: _uow.CurrentTransaction());
            }
            else
            {
                _connection.Execute(
                    NFCeQueries.AtualizarStatusComErro(),
                    new { NVenda = nVenda, NCaixa = nCaixa, Status = status, Erro = erro },
                    transaction: _uow.CurrentTransaction());
            }
        }


        /// <summary>
        /// Busca o XML da NFC-e (TIPCOD = 1) e devolve como string (UTF-8).
        /// Retorna null se não houver registro.
        /// </summary>
        public async Task<string?> ObterXmlNFCeAsync(DateTime dtVenda, int nVenda, int nCaixa, CancellationToken ct = default)
        {
            // This connection is independent of the unit of work, so the read is outside its
            // transaction. It is disposed when the method returns.
            var iniPath = _fileHelper.GetIniPath();
            await using var conn = _fileHelper.CreateDbArquivosConnectionByDate(
                data: dtVenda,
                user: _fileHelper.ReadValue("DBARQUIVOS", "USUARIO", iniPath),
                password: _fileHelper.ReadValue("DBARQUIVOS", "SENHA", iniPath),
                charset: "ISO8859_1",
                validateFile: true);

            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            // ORDER BY ID DESC with ROWS 1 picks the most recent file of type 1 for the sale.
            cmd.CommandText = @"
                SELECT ARQUIVO
                  FROM VEND_ARQUIVOS
                 WHERE NVENDA = @NVENDA
                   AND NCAIXA = @NCAIXA
                   AND TIPCOD = 1
                 ORDER BY ID DESC
                 ROWS 1";
            cmd.CommandType = CommandType.Text;

            cmd.Parameters.Add(new FbParameter("@NVENDA", nVenda));
            cmd.Parameters.Add(new FbParameter("@NCAIXA", nCaixa));

            // SequentialAccess streams the row, so the BLOB has to be read forward through
            // GetBytes instead of all at once.
            await using var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
            if (!await reader.ReadAsync(ct))
                return null;

            // Leia como BLOB, em blocos
            using var ms = new MemoryStream();

            // For example, a 20000-byte BLOB is read as 8192, 8192 and 3616 bytes, and the next
            // call returns 0, which ends the loop.
            var buffer = new byte[8192];
            long offset = 0;
            long len;
            while ((len = reader.GetBytes(0, offset, buffer, 0, buffer.Length)) > 0)
            {
                await ms.WriteAsync(buffer.AsMemory(0, (int)len), ct);
                offset += len;
            }

            // The stream is rewound so the reader starts at the first byte. A byte order mark, if
            // present, overrides the UTF-8 default.
            ms.Position = 0;
            using var sr = new StreamReader(ms, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return await sr.ReadToEndAsync(ct);
        }
    }
}
