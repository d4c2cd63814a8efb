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

    /// <summary>Some informations about a session</summary>
    public interface ISession
    {
        /// <summary>Getter for property StartDate</summary>
        DateTime StartDate
        {
            get;
        }

        /// <summary>Getter for property Login</summary>
        string Login
        {
            get;
        }

        /// <summary>Getter for property Id</summary>
        string Id
        {
            get;
        }

        /// <summary>Getter for property Language</summary>
        string Language
        {
            get;
        }

        /// <summary>Getter for property BillingCountry</summary>
        string BillingCountry
        {
            get;
        }
    }

}
