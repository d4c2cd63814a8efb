/*
 * Publication access mode; its only member, Ro, serializes as "ro".
 */
using System.Runtime.Serialization;

namespace Telmeria.API.Hubic {
public enum PublicationModeEnum {
	[EnumMemberAttribute(Value="ro")]
	Ro,
}
}
