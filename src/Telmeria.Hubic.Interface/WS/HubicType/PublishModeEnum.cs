namespace Telmeria.WS.HubicType
{
    using System.Runtime.Serialization;

    /// <summary>Mode to publish a container</summary>
    public enum PublishModeEnum
    {
        /// <summary>Read Only</summary>
        [EnumMember(Value = "ro")]
        Ro = 0,
        /// <summary>Read Write</summary>
        [EnumMember(Value = "rw")]
        Rw = 1,
    }
}
