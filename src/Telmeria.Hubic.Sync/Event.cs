/*
 * Defines plain data carriers for events and messages: greetings, quota figures, state
 * transitions, container changes, and core messages with a severity and kind. Each value is set
 * once in its constructor and, apart from GreetingEventArgs' public fields, cannot be reassigned
 * afterwards. CoreMessage passes its text through StringUtils.AsSentence, and its static factories
 * differ only in the eLevel they fix.
 */
using Telmeria.Hubic.Sync.Miscellaneous;
using System;

namespace Telmeria.Hubic.Sync
{
    /// <summary>
    /// These fields are public and writable, unlike the other argument types here.
    /// </summary>
    public class GreetingEventArgs : EventArgs
    {
        public string Message;
        public string UpdateLink;
        public bool IsCritical;

        public GreetingEventArgs(string message, string updateLink, bool isCritical)
        {
            this.Message = message;
            this.UpdateLink = updateLink;
            this.IsCritical = isCritical;
        }
    }

    public class QuotaEventArgs : EventArgs
    {
        public enum AccountType { Limited, Unlimited };

        public AccountType Account { get; private set; }
        public double Used { get; private set; }
        public double Total { get; private set; }

        /// <summary>
        /// Total is 0 when the caller omits it, so code that divides Used by Total must check for
        /// zero.
        /// </summary>
        public QuotaEventArgs(AccountType accountType, double currentQuota, double totalQuota = 0)
        {
            Account = accountType;
            Used = currentQuota;
            Total = totalQuota;
        }
    }
    /// <summary>
    /// Both states are readonly, so a handler sees the exact transition that was raised.
    /// </summary>
    public class StateChangedEventArgs : EventArgs
    {
        public readonly StateManager.State OldState;
        public readonly StateManager.State NewState;

        public StateChangedEventArgs(StateManager.State oldState, StateManager.State newState)
        {
            this.OldState = oldState;
            this.NewState = newState;
        }
    }
    /// <summary>
    /// Kind tells whether the container was added, removed or changed; Field is a free string
    /// supplied by the caller.
    /// </summary>
    public class ContainerChangedEvent
    {
        public enum EventKind { Added, Removed, Changed }
        public readonly LocalContainer Container;
        public readonly EventKind Kind;
        public readonly string Field;

        public ContainerChangedEvent(LocalContainer sync, EventKind kind, string field)
        {
            this.Container = sync;
            this.Kind = kind;
            this.Field = field;
        }
    }

    public class CoreMessage
    {
        public readonly eLevel Level;
        public readonly string Message;
        /// <summary>
        /// Target is null for messages that are not tied to a particular file.
        /// </summary>
        public readonly FrozenFile Target;
        public readonly WellKnownMessages MessageKind;

        public CoreMessage(eLevel level, string message, WellKnownMessages messageKind, FrozenFile target = null)
        {
            this.Level = level;
            // The stored Message is the AsSentence result, so it can differ from the text passed
            // in.
            this.Message = StringUtils.AsSentence(message);
            this.Target = target;
            this.MessageKind = messageKind;
        }
        /// <summary>
        /// messageKind defaults to Unknown, so callers that skip it produce messages that cannot be
        /// told apart by kind.
        /// </summary>
        public static CoreMessage Info(string message, WellKnownMessages messageKind = WellKnownMessages.Unknown, FrozenFile target = null)
        {
            return new CoreMessage(eLevel.Info, message, messageKind, target);
        }
        public static CoreMessage Warning(string message, WellKnownMessages messageKind = WellKnownMessages.Unknown, FrozenFile target = null)
        {
            return new CoreMessage(eLevel.Warning, message, messageKind, target);
        }
        public static CoreMessage Error(string message, WellKnownMessages messageKind = WellKnownMessages.Unknown, FrozenFile target = null)
        {
            return new CoreMessage(eLevel.Error, message, messageKind, target);
        }
        public static CoreMessage Critical(string message, WellKnownMessages messageKind = WellKnownMessages.Unknown, FrozenFile target = null)
        {
            return new CoreMessage(eLevel.Critical, message, messageKind, target);
        }

        /// <summary>
        /// Lets consumers react to a message by its kind instead of parsing its text.
        /// </summary>
        public enum WellKnownMessages
        {
            Unknown,
            FirstLoginSucceeded,
            LoginFailure, Disconnected,
            ObjectPublished, ObjectAlreadyPublished, PublicationNotAvailable, PublicationError,
            ObjectUnpublished, ObjectWasNotPublished,
            SolvedConflict, UnsolvedConflict,
            QuotaExceeded, SynchronizationError,
            IndexationError, IndexationGeneralError,
            LocalDiskFull, Greeting, Normalization, UpgradeNeeded, AccountRevoked,
            BackupDownloadFinished, BackupDetached, BackupFinished, BackupCreated
        }
        /// <summary>
        /// Declared from least to most severe, so the default enum values run from 0 for Info to 3
        /// for Critical.
        /// </summary>
        public enum eLevel
        {
            Info, Warning, Error, Critical
        }
    }
}
