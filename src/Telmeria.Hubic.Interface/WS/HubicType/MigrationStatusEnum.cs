namespace Telmeria.WS.HubicType
{
    using System.Runtime.Serialization;

    /// <summary>Status of migration</summary>
    public enum MigrationStatusEnum
    {
        /// <summary>Action not done</summary>
        [EnumMember(Value = "todo")]
        Todo = 0,
        /// <summary>Action in progress</summary>
        [EnumMember(Value = "doing")]
        Doing = 1,
        /// <summary>Action is complete</summary>
        [EnumMember(Value = "done")]
        Done = 2,
        /// <summary>An error occured</summary>
        [EnumMember(Value = "error")]
        Error = 3,
        /// <summary>action was cancelled</summary>
        [EnumMember(Value = "cancelled")]
        Cancelled = 4,
    }
}
