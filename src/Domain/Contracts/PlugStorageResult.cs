/*
 * Immutable result objects for calls to a storage service, built through static Ok and Fail
 * factories: one for a page of invoice keys with the last ID reached, the other for a single
 * stored document with its link, hash and raw reply.
 */
using AlmeRa.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlmeRa.Domain.Contracts
{
    public sealed class PlugInvoicesKeysResponse
    {
        public bool Success { get; init; }
        public string? Message { get; init; }
        public string? LastId { get; init; }
        public int Total { get; init; }
        public IReadOnlyList<string> Invoices { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Copies the keys into an array, or uses an empty one when null; Total is taken as passed,
        /// not counted from the list.
        /// </summary>
        public static PlugInvoicesKeysResponse Ok(string lastId, int total, IEnumerable<string> invoices)
            => new PlugInvoicesKeysResponse
            {
                Success = true,
                LastId = lastId,
                Total = total,
                Invoices = invoices?.ToArray() ?? Array.Empty<string>()
            };

        /// <summary>
        /// Here Total is counted from the keys instead, so null keys give 0.
        /// </summary>
        public static PlugInvoicesKeysResponse Fail(string message, string? lastId, IEnumerable<string> invoices)
            => new PlugInvoicesKeysResponse
            {
                Success = false,
                Message = message,
                LastId = lastId,
                Total = invoices is null ? 0 : invoices.Count(),
                Invoices = invoices?.ToArray() ?? Array.Empty<string>()
            };
    }

    public sealed class PlugStorageResult
    {
        public bool Success { get; init; }
        public string? Message { get; init; }
        public string? Link { get; init; }
        public string? Hash { get; init; }
        public string? Raw { get; init; }

        public static PlugStorageResult Ok(string? msg, string? link, string? hash, string? raw)
            => new() { Success = true, Message = msg, Link = link, Hash = hash, Raw = raw };

        /// <summary>
        /// Link and Hash stay null on failure.
        /// </summary>
        public static PlugStorageResult Fail(string? msg, string? raw)
            => new() { Success = false, Message = msg, Raw = raw };
    }
}
