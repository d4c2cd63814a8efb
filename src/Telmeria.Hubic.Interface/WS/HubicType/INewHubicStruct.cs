namespace Telmeria.WS.HubicType
{
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;
    using global::Telmeria.WS.SessionType;

    /// <summary>Structure containing data of a newly created hubic service</summary>
    public interface INewHubicStruct
    {
        /// <summary>Getter for property Session</summary>
        ISessionWithToken Session
        {
            get;
        }

        /// <summary>Getter for property HubicId</summary>
        string HubicId
        {
            get;
        }
    }

}
