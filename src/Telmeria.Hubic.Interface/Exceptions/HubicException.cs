using System;

namespace Telmeria.Hubic.Interface.Exceptions
{
    /// <summary>
    /// Base of all client errors. LocalizedMessage is kept apart from Message so one can be shown
    /// to the user and the other logged.
    /// </summary>
    public abstract class HubicException : Exception
    {
        public readonly string LocalizedMessage;

        /// <summary>
        /// LocalizedMessage may be null when the subclass default is used.
        /// </summary>
        public HubicException(string message, string localizedMessage, Exception innerException)
            : base(message, innerException)
        {
            this.LocalizedMessage = localizedMessage;
        }
    }

    /// <summary>
    /// Manages all C-related exceptions (desktop syncer)
    /// </summary>
    public class LoginException : HubicException
    {
        public LoginException(string message, string localizedMessage = null, Exception inner = null)
            : base(message, localizedMessage, inner)
        {
        }
    }

    /// <summary>
    /// Unrecoverable error : this is a general exception, when syncer cannot continue and have to stop.
    /// Something really wrong happened.
    /// </summary>
    public class UnrecoverableError : HubicException
    {
        /// <summary>
        /// Silent is carried along with the error so the error can be flagged as one to handle
        /// quietly.
        /// </summary>
        public readonly bool Silent;

        public UnrecoverableError(string message, string localizedMessage = null, Exception inner = null, bool silent = false)
            : base(message, localizedMessage, inner)
        {
            Silent = silent;
        }

        /// <summary>
        /// Wraps another client error and keeps both its message and its localized message.
        /// </summary>
        public UnrecoverableError(HubicException inner, bool silent = false)
            : base(inner.Message, inner.LocalizedMessage, inner)
        {
            Silent = silent;
        }
    }

    /// <summary>
    /// All C0 and Cs exceptions are considered as network errors
    /// </summary>
    public class NetworkError : HubicException
    {
        /// <summary>
        /// The comments mark every kind as unrecoverable.
        /// </summary>
        public enum ErrorKind
        {
            Timeout, // Unrecoverable
            Unavailable, // Unrecoverable
            ProxyError, // Unrecoverable
            Unknown, // Unrecoverable
        }

        public readonly ErrorKind Kind;

        public NetworkError(ErrorKind kind, string message = null, string localizedMessage = null, Exception inner = null)
            : base(message ?? kind.ToString(), localizedMessage, inner)
        {
            this.Kind = kind;
        }
    }

    /// <summary>
    /// evriLix have only one big webservice, all error will be handled as exceptions thrown by calls on this unique service
    /// </summary>
    public class ServiceError : HubicException
    {
        public enum ErrorKind
        {
            NotFound,
            AlreadyExists,
            TooWeakPassword,
            InvalidArgument,
            Unknown, // Unrecoverable
        }

        public readonly ErrorKind Kind;

        public ServiceError(ErrorKind kind, string message = null, string localizedMessage = null, Exception inner = null)
            : base(message, localizedMessage, inner)
        {
            this.Kind = kind;
        }
    }

    /// <summary>
    /// All exceptions thrown by lower-lever access to the storage backend
    /// </summary>
    public class StorageError : HubicException
    {
        /// <summary>
        /// Only Unknown is marked unrecoverable; the other kinds name specific storage conditions.
        /// </summary>
        public enum ErrorKind
        {
            HashCheckFailed,
            IncorrectSize,
            QuotaExceeded,
            AlreadyExists,
            ContainerMissing,
            ContainerNotEmpty,
            FileNotFound,
            OutdatedSoftware,
            IllegalName,
            CacheMiss, // the cached remote listing is stale
            Unknown, // Unrecoverable
        }

        public readonly ErrorKind Kind;

        public StorageError(ErrorKind kind, string message = null, string localizedMessage = null, Exception inner = null)
            : base(message ?? kind.ToString(), localizedMessage, inner)
        {
            Kind = kind;
        }
    }

    public class FileSystemError : HubicException
    {
        public enum ErrorKind
        {
            ObjectAlreadyExists,
            ObjectNotExists,
            DirectoryNotEmpty,
            IllegalFileName,
            TooLongFilName,
            FileInUse,
            DiskFull,
            BadFileEncoding,
            RedirectToHubic,
            Unknown // Unrecoverable
        }

        public readonly ErrorKind Kind;

        /// <summary>
        /// Message defaults to the kind name, as in StorageError.
        /// </summary>
        public FileSystemError(ErrorKind kind, string message = null, string localizedMessage = null, Exception inner = null)
            : base(message ?? kind.ToString(), localizedMessage, inner)
        {
            Kind = kind;
        }
    }
}
