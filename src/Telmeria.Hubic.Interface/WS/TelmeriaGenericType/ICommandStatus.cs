namespace Telmeria.WS.TelmeriaGenericType
{
    using System.CodeDom;
#if !SILVERLIGHT
#else
#endif
    using System.Collections.Generic;
#if !SILVERLIGHT
#endif
    using global::Telmeria.WS;

    /// <summary>Result of a command done with an API</summary>
    public interface ICommandStatus
    {
        /// <summary>Getter for property Status</summary>
        CommandStatusEnum Status
        {
            get;
        }

        /// <summary>Getter for property Comment</summary>
        string Comment
        {
            get;
        }

        /// <summary>Getter for property Tasks</summary>
        List<ITaskStruct> Tasks
        {
            get;
        }
    }

}
