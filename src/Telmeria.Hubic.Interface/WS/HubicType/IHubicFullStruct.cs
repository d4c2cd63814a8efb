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

    /// <summary>Object containing hubic data</summary>
    public interface IHubicFullStruct
    {
        /// <summary>Getter for property Status</summary>
        HubicStatusEnum Status
        {
            get;
        }

        /// <summary>Getter for property Domain</summary>
        string Domain
        {
            get;
        }

        /// <summary>Getter for property Used</summary>
        string Used
        {
            get;
        }

        /// <summary>Getter for property Name</summary>
        string Name
        {
            get;
        }

        /// <summary>Getter for property LastConnectionDate</summary>
        DateTime? LastConnectionDate
        {
            get;
        }

        /// <summary>Getter for property Offer</summary>
        HubicOfferEnum Offer
        {
            get;
        }

        /// <summary>Getter for property Url</summary>
        string Url
        {
            get;
        }

        /// <summary>Getter for property Quota</summary>
        string Quota
        {
            get;
        }

        /// <summary>Getter for property Email</summary>
        string Email
        {
            get;
        }

        /// <summary>Getter for property ActivatedFeatures</summary>
        List<HubicFeatureEnum> ActivatedFeatures
        {
            get;
        }

        /// <summary>Getter for property Version</summary>
        long Version
        {
            get;
        }

        /// <summary>Getter for property ExpirationDate</summary>
        DateTime? ExpirationDate
        {
            get;
        }

        /// <summary>Getter for property Credentials</summary>
        ICredentialsStruct Credentials
        {
            get;
        }

        /// <summary>Getter for property CreationDate</summary>
        DateTime? CreationDate
        {
            get;
        }

        /// <summary>Getter for property Id</summary>
        string Id
        {
            get;
        }
    }

}
