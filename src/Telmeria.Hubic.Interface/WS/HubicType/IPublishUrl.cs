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

    /// <summary>Object containing hubic publish data</summary>
    public interface IPublishUrl
    {
        /// <summary>Getter for property ContainerName</summary>
        string ContainerName
        {
            get;
        }

        /// <summary>Getter for property FileResource</summary>
        string FileResource
        {
            get;
        }

        /// <summary>Getter for property DirectUrl</summary>
        string DirectUrl
        {
            get;
        }

        /// <summary>Getter for property Mode</summary>
        PublishModeEnum Mode
        {
            get;
        }

        /// <summary>Getter for property IndirectUrl</summary>
        string IndirectUrl
        {
            get;
        }

        /// <summary>Getter for property Message</summary>
        string Message
        {
            get;
        }

        /// <summary>Getter for property CreationDate</summary>
        DateTime CreationDate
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
