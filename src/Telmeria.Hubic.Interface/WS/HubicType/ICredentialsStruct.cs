namespace Telmeria.WS.HubicType
{
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>Credential necessary to access hubic or swift</summary>
    public interface ICredentialsStruct
    {
        /// <summary>Getter for property Username</summary>
        string Username
        {
            get;
        }

        /// <summary>Getter for property Secret</summary>
        string Secret
        {
            get;
        }
    }

}
