namespace Telmeria.WS.TelmeriaGenericType
{
    using System.Runtime.Serialization;

    /// <summary>Command status</summary>
    public enum CommandStatusEnum
    {
        /// <summary>The command is done</summary>
        [EnumMember(Value = "done")]
        Done = 0,
        /// <summary>The command is in progress</summary>
        [EnumMember(Value = "pending")]
        Pending = 1,
        /// <summary>The command has been scheduled</summary>
        [EnumMember(Value = "scheduled")]
        Scheduled = 2,
        /// <summary>The command has been cancelled</summary>
        [EnumMember(Value = "cancelled")]
        Cancelled = 3,
    }
}
