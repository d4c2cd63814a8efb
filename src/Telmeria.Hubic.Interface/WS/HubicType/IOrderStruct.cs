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

    /// <summary>Object containing informations about order to pay</summary>
    public interface IOrderStruct
    {
        /// <summary>Getter for property OrderId</summary>
        long OrderId
        {
            get;
        }

        /// <summary>Getter for property TotalPrice</summary>
        string TotalPrice
        {
            get;
        }

        /// <summary>Getter for property OrderUrl</summary>
        string OrderUrl
        {
            get;
        }

        /// <summary>Getter for property TotalPriceWithVat</summary>
        string TotalPriceWithVat
        {
            get;
        }

        /// <summary>Getter for property OrderPassword</summary>
        string OrderPassword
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
