/*
 * Repositories pass CurrentTransaction to every command so they share one transaction per
 * connection.
 */
using System;
using System.Data;

namespace AlmeRa.Domain.Interfaces.Database
{
    public interface IUnitOfWorkFirebird : IDisposable
    {        
        void BeginTransaction();
        void Commit();
        void Rollback();
        IDbTransaction CurrentTransaction();        
    }
}
