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

    /// <summary>Returned object of wsdl service method getHubicLegalAgreement</summary>
    public interface IContract
    {
        /// <summary>Getter for property NormalFileName</summary>
        string NormalFileName
        {
            get;
        }

        /// <summary>Getter for property Name</summary>
        string Name
        {
            get;
        }

        /// <summary>Getter for property Url</summary>
        string Url
        {
            get;
        }

        /// <summary>Getter for property Text</summary>
        string Text
        {
            get;
        }

        /// <summary>Getter for property PublishDate</summary>
        DateTime PublishDate
        {
            get;
        }

        /// <summary>Getter for property Version</summary>
        string Version
        {
            get;
        }
    }

}
