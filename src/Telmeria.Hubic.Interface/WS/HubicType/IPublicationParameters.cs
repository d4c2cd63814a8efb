namespace Telmeria.WS.HubicType
{
    using System;
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
    using System.Collections.Generic;
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>Object containing the publication parameters</summary>
    public interface IPublicationParameters
    {
        /// <summary>Getter for property Language</summary>
        string Language
        {
            get;
        }

        /// <summary>Getter for property Privileges</summary>
        Nullable<PublishModeEnum> Privileges
        {
            get;
        }

        /// <summary>Getter for property Message</summary>
        string Message
        {
            get;
        }

        /// <summary>Getter for property Method</summary>
        string Method
        {
            get;
        }

        /// <summary>Getter for property Delay</summary>
        Nullable<long> Delay
        {
            get;
        }

        /// <summary>Getter for property FileResourceType</summary>
        ResourceTypeEnum FileResourceType
        {
            get;
        }

        /// <summary>Getter for property Emails</summary>
        List<string> Emails
        {
            get;
        }
    }

}
