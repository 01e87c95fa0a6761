/*
 * The typed failures that Api and the format readers raise and that Session turns into the
 * tester's texts: a retryable transfer problem, a refused access code, a missing resource, a
 * format newer than this launcher and a version index whose signature does not check out.
 */
using System;

namespace ProjectTD.QaLauncher
{
    /// <summary>
    /// A failure that may pass when the same request is made again. Cause is a short word such as
    /// offline, busy, stall or drop; the transfer fields describe the attempt that failed.
    /// </summary>
    internal sealed class TransientException : Exception
    {
        public readonly string Cause;
        public readonly TimeSpan? RetryAfter;
        public readonly string Diagnostic;
        public DownloadResponse Transfer;
        public long ReceivedBytes;
        public double TransferSeconds;

        public TransientException(string cause, string message, TimeSpan? retryAfter = null,
                                  Exception inner = null, string diagnostic = null)
            : base(message, inner)
        {
            Cause = cause;
            RetryAfter = retryAfter;
            Diagnostic = diagnostic;
        }
    }

    /// <summary>The server refused the access code; Reason is its error word.</summary>
    internal sealed class AccessDeniedException : Exception
    {
        public readonly string Reason;
        public readonly DateTime? Expired;

        public AccessDeniedException(string error, DateTime? expired)
            : base("The server refused the access code (" + error + ").")
        {
            Reason = error;
            Expired = expired;
        }
    }

    internal sealed class NotFoundException : Exception
    {
        public NotFoundException(string what) : base(what + " is not on the server.") { }
    }

    /// <summary>
    /// Data in a format newer than this launcher reads. When a signed index names the launcher
    /// that reads it, its hash and size come along.
    /// </summary>
    internal sealed class UnsupportedFormatException : Exception
    {
        public readonly string LauncherSha256;
        public readonly long LauncherSize;

        public UnsupportedFormatException(string message, string launcherSha256 = null, long launcherSize = 0)
            : base(message)
        {
            LauncherSha256 = launcherSha256;
            LauncherSize = launcherSize;
        }
    }

    internal sealed class SignatureException : Exception
    {
        public SignatureException(string message) : base(message) { }
    }
}
