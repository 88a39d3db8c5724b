/*
 * Exposes read-only Host, Versao, Identificador and DataVersao values for the running process.
 */
using System;

namespace AlmeRa.Domain.Interfaces.Infrastructure;

public interface IRuntimeContext
{
    string Host { get; }
    string Versao { get; }
    string Identificador { get; }
    DateTime DataVersao { get; }
}
