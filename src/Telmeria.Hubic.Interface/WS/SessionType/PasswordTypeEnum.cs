namespace Telmeria.WS.SessionType
{
    using System.Runtime.Serialization;

    /// <summary>Type of password</summary>
    public enum PasswordTypeEnum
    {
        /// <summary>Normal password</summary>
        [EnumMember(Value = "manager")]
        Manager = 0,
        /// <summary>Password use on soap portail</summary>
        [EnumMember(Value = "soap")]
        Soap = 1,
        /// <summary>Password used to manage hubic</summary>
        [EnumMember(Value = "hubic")]
        Hubic = 2,
    }
}
