/*
 * hubiC offer names as serialized strings.
 */
using System.Runtime.Serialization;

namespace Telmeria.WS.HubicType {
public enum HubicOfferEnum {
	[EnumMemberAttribute(Value="cloudnas")]
	Cloudnas,
	[EnumMemberAttribute(Value="start")]
	Start,
	[EnumMemberAttribute(Value="perso")]
	Perso,
	[EnumMemberAttribute(Value="premium")]
	Premium,
	[EnumMemberAttribute(Value="team")]
	Team,
	/// <summary>
	/// C# identifiers cannot begin with a digit, so these members take a leading underscore. The
	/// EnumMember value, for example "25g", holds the actual string.
	/// </summary>
	[EnumMemberAttribute(Value="25g")]
	_25g,
	[EnumMemberAttribute(Value="100g")]
	_100g,
	[EnumMemberAttribute(Value="500g")]
	_500g,
	[EnumMemberAttribute(Value="1024g")]
	_1024g,
}
}
