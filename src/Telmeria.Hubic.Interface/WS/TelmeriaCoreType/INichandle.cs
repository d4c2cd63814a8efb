namespace Telmeria.WS.TelmeriaCoreType
{
    using System;
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>DoaminNicHandle</summary>
    public interface INichandle
    {
        /// <summary>Getter for property City</summary>
        string City
        {
            get;
        }

        /// <summary>Getter for property Fax</summary>
        string Fax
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

        /// <summary>Getter for property Firstname</summary>
        string Firstname
        {
            get;
        }

        /// <summary>Getter for property Area</summary>
        string Area
        {
            get;
        }

        /// <summary>Getter for property Country</summary>
        string Country
        {
            get;
        }

        /// <summary>Getter for property Organisation</summary>
        string Organisation
        {
            get;
        }

        /// <summary>Getter for property Phone</summary>
        string Phone
        {
            get;
        }

        /// <summary>Getter for property Email</summary>
        string Email
        {
            get;
        }

        /// <summary>Getter for property Legalform</summary>
        string Legalform
        {
            get;
        }

        /// <summary>Getter for property Language</summary>
        string Language
        {
            get;
        }

        /// <summary>Getter for property State</summary>
        string State
        {
            get;
        }

        /// <summary>Getter for property CustomerZone</summary>
        string CustomerZone
        {
            get;
        }

        /// <summary>Getter for property Address</summary>
        string Address
        {
            get;
        }

        /// <summary>Getter for property CreationDate</summary>
        DateTime CreationDate
        {
            get;
        }

        /// <summary>Getter for property Id</summary>
        string Id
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
