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

    /// <summary>Object containing hubic data</summary>
    public interface IHubicStruct
    {
        /// <summary>Getter for property Status</summary>
        HubicStatusEnum Status
        {
            get;
        }

        /// <summary>Getter for property Name</summary>
        string Name
        {
            get;
        }

        /// <summary>Getter for property Offer</summary>
        HubicOfferEnum Offer
        {
            get;
        }

        /// <summary>Getter for property Nic</summary>
        string Nic
        {
            get;
        }

        /// <summary>Getter for property InfraVersion</summary>
        long? InfraVersion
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
