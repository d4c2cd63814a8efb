namespace Telmeria.WS.TelmeriaGenericType
{
    using System;
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>The idea of command failure</summary>
    public interface ITaskStruct
    {
        /// <summary>Getter for property Namespace</summary>
        string Namespace
        {
            get;
        }

        /// <summary>Getter for property Id</summary>
        Nullable<long> Id
        {
            get;
        }
    }

}
