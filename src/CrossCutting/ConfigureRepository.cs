/*
 * Registers logging and file helpers, makes sure the INI configuration file exists, and then
 * registers the Firebird data access for two databases, each under its own key. ESIST and CAFISIST
 * each get a keyed scoped DbConnection and a keyed scoped unit of work that wraps that same
 * connection. Repositories then resolve both by key. Any failure while preparing the INI aborts
 * the whole registration.
 */
using AlmeRa.Database.Repository.CAFISIST;
using AlmeRa.Database.Repository.ESIST;
using AlmeRa.Domain.Interfaces.Database;
using AlmeRa.Domain.Interfaces.Database.Repository.CAFISIST;
using AlmeRa.Domain.Interfaces.Database.Repository.ESIST;
using AlmeRa.Domain.Interfaces.Infrastructure.Helpers;
using AlmeRa.Infrastructure.Database;
using AlmeRa.Infrastructure.Helpers;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data.Common;
using System.Threading;

namespace AlmeRa.CrossCutting
{
    public static class ConfigureRepository
    {
        public static void Config(IServiceCollection services)
        {
            services.AddSingleton<ILogHelper, LogHelper>();
            services.AddSingleton<IFileHelper>(sp => new FileHelper(sp.GetRequiredService<ILogHelper>()));

            // A temporary provider is built here so the INI can be checked during registration.
            // Singletons resolved from it are separate instances from those in the final
            // container.
            var fileHelper = services.BuildServiceProvider().GetRequiredService<IFileHelper>();

            try
            {
                fileHelper.EnsureIniExists();
            }
            catch (Exception)
            {
                // The message is shown and held for three seconds so it can be read before the
                // rethrow ends startup.
                TextPrintingHelper.SimplesMensagem("Falha de configuração", "Não foi possível localizar/criar o arquivo de configuração (INI).", false);
                Thread.Sleep(TimeSpan.FromSeconds(3));
                throw;
            }

            //Conexão com base ESIST
            services.AddKeyedScoped<DbConnection>(
            "ESIST",
            (sp, _) =>
            {
                // Credentials are read from the INI each time a scope first resolves the
                // connection, so edits to the INI reach new scopes. The FbConnection is returned
                // unopened.
                var fileHelper = sp.GetRequiredService<IFileHelper>();
                var iniPath = fileHelper.GetIniPath();
                var connString = fileHelper.BuildConnectionString(FileHelper.SistemaBd.ESIST, fileHelper.ReadValue("ESIST", "USUARIO", iniPath), fileHelper.ReadValue("ESIST", "SENHA", iniPath), "ISO8859_1");
                return new FbConnection(connString);
            });

            //Conexão com base CAFISIST
            services.AddKeyedScoped<DbConnection>(
            "CAFISIST",
            (sp, _) =>
            {
                var fileHelper = sp.GetRequiredService<IFileHelper>();
                var iniPath = fileHelper.GetIniPath();
                var connString = fileHelper.BuildConnectionString(FileHelper.SistemaBd.CAFISIST, fileHelper.ReadValue("CAFISIST", "USUARIO", iniPath), fileHelper.ReadValue("CAFISIST", "SENHA", iniPath), "ISO8859_1");
                return new FbConnection(connString);
            });

            //Transações e conexões IDBTransaction
            services.AddKeyedScoped<IUnitOfWorkFirebird>("ESIST", (sp, _) =>
                new UnitOfWorkFirebird(sp.GetRequiredKeyedService<DbConnection>("ESIST")));

            // Each unit of work receives the scoped connection for its key, so repositories in one
            // scope share both the connection and its transaction.
            services.AddKeyedScoped<IUnitOfWorkFirebird>("CAFISIST", (sp, _) =>
                new UnitOfWorkFirebird(sp.GetRequiredKeyedService<DbConnection>("CAFISIST")));

            //ESIST
            services.AddScoped<INFeRepository, NFeRepository>();
            // Scoped lifetime ties each repository to the connection and unit of work of the
            // current scope.
            services.AddScoped<ICCeRepository, CCeRepository>();

            services.AddScoped<INFeLogRepository, NFeLogRepository>();

            services.AddScoped<IParametroRepository, ParametroRepository>();

            //CAFISIST
            services.AddScoped<INFCeRepository, NFCeRepository>();
            services.AddScoped<ICadEmpRepository, CadEmpRepository>();
        }
    }
}
