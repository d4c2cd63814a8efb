namespace Telmeria.WS.SessionType
{
    using System;
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>Object containing a session and his token</summary>
    public interface ISessionWithToken
    {
        /// <summary>Getter for property Token</summary>
        string Token
        {
            get;
        }

        /// <summary>Getter for property Session</summary>
        ISession Session
        {
            get;
        }
    }

}
