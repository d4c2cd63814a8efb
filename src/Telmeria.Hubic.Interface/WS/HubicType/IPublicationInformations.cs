namespace Telmeria.WS.HubicType
{
    using System;
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>Informations about a publication</summary>
    public interface IPublicationInformations
    {
        /// <summary>Getter for property Owner</summary>
        string Owner
        {
            get;
        }

        /// <summary>Getter for property Comment</summary>
        string Comment
        {
            get;
        }

        /// <summary>Getter for property Id</summary>
        string Id
        {
            get;
        }

        /// <summary>Getter for property ExpirationDate</summary>
        DateTime ExpirationDate
        {
            get;
        }
    }

}
