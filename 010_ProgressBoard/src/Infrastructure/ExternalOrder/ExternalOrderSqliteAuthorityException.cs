/*
 * Exception type carrying a message and optional inner exception for the external-order
 * infrastructure.
 */
using System;

namespace ProgressBoard.Infrastructure.ExternalOrder;

public sealed class ExternalOrderSqliteAuthorityException : Exception
{
    public ExternalOrderSqliteAuthorityException(string message, Exception? inner = null)
        : base(message, inner) { }
}
