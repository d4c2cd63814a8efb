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

    /// <summary>Object used to create a hubic service</summary>
    public interface IUserData
    {
        /// <summary>Getter for property City</summary>
        string City
        {
            get;
        }

        /// <summary>Getter for property Zip</summary>
        string Zip
        {
            get;
        }

        /// <summary>Getter for property Name</summary>
        string Name
        {
            get;
        }

        /// <summary>Getter for property Language</summary>
        string Language
        {
            get;
        }

        /// <summary>Getter for property Firstname</summary>
        string Firstname
        {
            get;
        }

        /// <summary>Getter for property Organisation</summary>
        string Organisation
        {
            get;
        }

        /// <summary>Getter for property CountryCode</summary>
        string CountryCode
        {
            get;
        }

        /// <summary>Getter for property LegalForm</summary>
        Nullable<LegalFormEnum> LegalForm
        {
            get;
        }

        /// <summary>Getter for property Phone</summary>
        string Phone
        {
            get;
        }

        /// <summary>Getter for property Address</summary>
        string Address
        {
            get;
        }

        /// <summary>Getter for property Email</summary>
        string Email
        {
            get;
        }

        /// <summary>Getter for property Vat</summary>
        string Vat
        {
            get;
        }
    }

}
