/*
 * Declares helpers for an INI settings file and for building database connection strings and
 * connections, including a DbArquivos database picked by a date or by year and month.
 */
using System;
using System.Data.Common;
using AlmeRa.Infrastructure.Helpers;

namespace AlmeRa.Domain.Interfaces.Infrastructure.Helpers;

public interface IFileHelper
{
    string GetIniPath();
    string EnsureIniExists();
    bool FileIniExists();
    /// <summary>
    /// filePath is passed on every call rather than held by the helper, and defaultValue is an
    /// empty string unless one is given.
    /// </summary>
    string ReadValue(string section, string key, string filePath, string defaultValue = "");
    void WriteValue(string section, string key, string value, string filePath);
    /// <summary>
    /// The target database is picked by FileHelper.SistemaBd; user, password and charset have
    /// defaults in the signature, and validateFile defaults to true.
    /// </summary>
    string BuildConnectionString(
        FileHelper.SistemaBd sistema,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true);

    /// <summary>
    /// Two ways to locate a DbArquivos path: from a full DateTime, or from explicit ano and mes.
    /// </summary>
    string ResolveDbArquivosPathByDate(DateTime data);
    string ResolveDbArquivosPathByYearMonth(int ano, int mes);
    /// <summary>
    /// Each date and year-month builder mirrors a path resolver above and repeats the same
    /// credential and validation defaults.
    /// </summary>
    string BuildDbArquivosConnectionStringByDate(
        DateTime data,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true);

    string BuildDbArquivosConnectionStringByYearMonth(
        int ano,
        int mes,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true);

    /// <summary>
    /// Returns a live DbConnection instead of a string; being IDisposable, it should be disposed by
    /// whoever calls this.
    /// </summary>
    DbConnection CreateDbArquivosConnectionByDate(
        DateTime data,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true);

    DbConnection CreateDbArquivosConnectionByYearMonth(
        int ano,
        int mes,
        string user = "sysdba",
        string password = "masterkey",
        string charset = "ISO8859_1",
        bool validateFile = true);
}
