/*
 * Numeric result codes that the service returns.
 */
namespace Telmeria.API.Hubic
{
    /// <summary>
    /// Values group by hundreds: 1xx success, 2xx parameter and action states, 3xx session and
    /// login, 4xx rights and offers, 5xx internal and connection faults, 6xx code, 7xx object state
    /// and locking.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// SERVER_ERROR is the only negative member.
        /// </summary>
        SERVER_ERROR = -1,
        SUCCESS = 100,
        MISSING_PARAMETERS = 201,
        INVALID_PARAMETERS = 202,
        INCOMPATIBLE_PARAMETERS = 203,
        NOT_FOUND = 210,
        ALREADY_EXISTS = 211,
        NO_CHANGE = 212,
        NOT_UNIQUE = 213,
        TOO_MANY_CHANGES = 214,
        ACTION_PENDING = 220,
        FUNCTION_DISABLED = 230,
        ACTION_IN_PROGRESS = 240,
        ACTION_IMPOSSIBLE = 241,
        ACTION_ALREADY_DONE = 242,
        NOT_IMPLEMENTED = 250,
        DEPRECATED = 251,
        UNAVAILABLE = 252,
        NO_ANSWER = 266,
        SESSION_EXPIRED = 301,
        SESSION_NOT_FOUND = 302,
        SESSION_CORRUPTED = 303,
        TOO_MANY_SESSIONS = 304,
        LOGIN_FAILED = 310,
        IP_SECURITY_ERROR = 320,
        PERMISSION_DENIED = 401,
        INSUFFICIENT_RIGHTS = 402,
        READONLY_SESSION = 403,
        OFFER_UPGRADE_NEEDED = 410,
        ORDER_REQUIRED = 430,
        ASSOCIATION_INCOMPATIBLE = 431,
        AGREEMENT_REQUIRED = 432,
        ACCOUNT_TOO_LOW = 433,
        QUOTA_REACHED = 451,
        /// <summary>
        /// SECURITY_WARNING and SECURITYWARNING share 460, so both names parse to the same value.
        /// Calling ToString on 460 may return either name.
        /// </summary>
        SECURITY_WARNING = 460,
        SECURITYWARNING = 460,
        FORBIDDEN = 461,
        INTEGRITY_CHECK_FAILURE = 499,
        INTERNAL_ERROR = 500,
        DATABASE_ERROR = 501,
        CONNECTION_CLOSED = 510,
        CONNECTION_FAILED = 511,
        CONNECTION_TIMEOUT = 512,
        PROTOCOL_ERROR = 520,
        MESSAGE_TIMEOUT = 521,
        TIMEOUT = 530,
        /// <summary>
        /// Declaration order does not follow value order (560 comes before 551 and 552). Code that
        /// relies on the numbers is unaffected by this.
        /// </summary>
        SERVER_CONSISTENCY_ERROR = 560,
        CACHE_READ_ERROR = 551,
        CACHE_WRITE_ERROR = 552,
        INVALID_CODE = 601,
        CODE_INJECTION = 602,
        INCOMPATIBLE_STATE = 701,
        NOT_SUPPORTED_FOR_THIS_OBJECT = 702,
        OBJECT_INCOMPATIBLE = 703,
        BLOCKING_OPERATION = 704,
        NO_MORE_DATA_TO_TREAT = 705,
        UNABLE_TO_LOCK = 706,
        LOCKED_BY_ANOTHER = 710,
        LOCKED_BY_CUSTOMER = 711,
        OUT_OF_SYNC = 720
    }
}
