/*
 * Publication durations; each member's value equals its serialized string.
 */
using System.Runtime.Serialization;

namespace Telmeria.API.Hubic {
public enum PublicationTtlEnum {
	/// <summary>
	/// Because _5 is declared last, Enum.GetValues still orders it by value, placing it before _10.
	/// </summary>
	[EnumMemberAttribute(Value="1")]
	_1 = 1,
	[EnumMemberAttribute(Value="10")]
	_10 = 10,
	[EnumMemberAttribute(Value="15")]
	_15 = 15,
	[EnumMemberAttribute(Value="20")]
	_20 = 20,
	[EnumMemberAttribute(Value="25")]
	_25 = 25,
	[EnumMemberAttribute(Value="30")]
	_30 = 30,
	[EnumMemberAttribute(Value="5")]
	_5 = 5,
}
}
