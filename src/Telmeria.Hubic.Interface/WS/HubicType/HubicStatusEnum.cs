namespace Telmeria.WS.HubicType
{
    using System.Runtime.Serialization;

    /// <summary>Status of hubic</summary>
    public enum HubicStatusEnum
    {
        /// <summary>Normal state</summary>
        [EnumMember(Value = "ok")]
        Ok = 0,
        /// <summary>Paid not yet</summary>
        [EnumMember(Value = "suspended")]
        Suspended = 1,
        /// <summary>Paid but not yet instanciated</summary>
        [EnumMember(Value = "error")]
        Error = 2,
        /// <summary>No more! Closed!</summary>
        [EnumMember(Value = "closed")]
        Closed = 3,
        /// <summary>order is not yet paid</summary>
        [EnumMember(Value = "pending")]
        Pending = 4,
        /// <summary>Hubic inUpgrade</summary>
        [EnumMember(Value = "upgrading")]
        Upgrading = 5,
    }
}
