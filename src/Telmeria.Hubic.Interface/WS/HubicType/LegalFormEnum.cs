/*
 * Maps each legal form to the lowercase string that data-contract serialization reads and writes,
 * with numeric values pinned from zero to three.
 */
namespace Telmeria.WS.HubicType
{
    using System.Runtime.Serialization;

    /// <summary>Legal form enum</summary>
    public enum LegalFormEnum
    {
        /// <summary>A private person</summary>
        [EnumMember(Value = "individual")]
        Individual = 0,
        /// <summary>A company</summary>
        [EnumMember(Value = "corporation")]
        Corporation = 1,
        /// <summary>An association</summary>
        [EnumMember(Value = "association")]
        Association = 2,
        /// <summary>
        /// Last member, value 3; adding new members after it keeps every existing numeric value
        /// unchanged.
        /// </summary>
        [EnumMember(Value = "other")]
        Other = 3,
    }
}
