namespace Telmeria.WS.HubicType
{
    using System.Runtime.Serialization;

    /// <summary>To know if a resource is a file or a catalog</summary>
    public enum ResourceTypeEnum
    {
        /// <summary>The resource is a file</summary>
        [EnumMember(Value = "file")]
        File = 0,
        /// <summary>The resource is a dir</summary>
        [EnumMember(Value = "dir")]
        Dir = 1,
    }
}
