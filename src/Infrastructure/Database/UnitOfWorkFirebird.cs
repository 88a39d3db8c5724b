/*
 * Holds one connection and at most one transaction on it: BeginTransaction and CurrentTransaction
 * open the connection and begin a transaction only when none is active, Commit and Rollback finish
 * it and clear it so the next call begins a new one, and Dispose releases both.
 */
using System;
using System.Data;
using System.Data.Common;
using AlmeRa.Domain.Interfaces.Database;

namespace AlmeRa.Infrastructure.Database;

public sealed class UnitOfWorkFirebird : IUnitOfWorkFirebird
{
    private readonly DbConnection _connection;
    private DbTransaction? _transaction;

    public UnitOfWorkFirebird(DbConnection connection)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
    }

    public void BeginTransaction()
    {
        if (_connection.State == ConnectionState.Closed)
            _connection.Open();

        _transaction ??= _connection.BeginTransaction();
    }

    public void Commit()
    {
        if (_transaction is null) return;

        // Clearing in finally means a failed commit still leaves the next call free to begin a new
        // transaction.
        try { _transaction.Commit(); }
        finally { _transaction.Dispose(); _transaction = null; }
    }

    public void Rollback()
    {
        if (_transaction is null) return;

        try { _transaction.Rollback(); }
        finally { _transaction.Dispose(); _transaction = null; }
    }

    public IDbTransaction CurrentTransaction()
    {
        if (_transaction is null)
            BeginTransaction();

        return _transaction!;
    }

    public void Dispose()
    {
        try
        {
            // An open transaction is disposed, not committed; the connection is still closed and
            // disposed if that throws.
            _transaction?.Dispose();
            _transaction = null;
        }
        finally
        {
            if (_connection.State != ConnectionState.Closed)
                _connection.Close();

            _connection.Dispose();
        }
    }
}
