/*
 * Error delivered through a download's progress stream; its status separates download failures,
 * signature failures and unknown errors.
 */
using System;

namespace Telmeria.AppcastUpdater
{
    public sealed class UpdateException : Exception
    {
        public enum UpdateStatus
        {
            Succeeded,
            DownloadFailed,
            SignatureCheckFailed,
            Canceled,
            UnknownError
        }

        public readonly UpdateStatus Status;

        public UpdateException(UpdateStatus status, string message) : base(message) { Status = status; }
    }
}
