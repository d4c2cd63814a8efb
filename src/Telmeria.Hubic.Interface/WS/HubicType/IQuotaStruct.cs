namespace Telmeria.WS.HubicType
{
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>Informations about the hubic space usage</summary>
    public interface IQuotaStruct
    {
        /// <summary>Getter for property Used</summary>
        long Used
        {
            get;
        }

        /// <summary>Getter for property Quota</summary>
        long Quota
        {
            get;
        }
    }

}
