/*
 * Service features; Publication serializes as "publication".
 */
using System.Runtime.Serialization;

namespace Telmeria.WS.HubicType {
public enum HubicFeatureEnum {
	[EnumMemberAttribute(Value="publication")]
	Publication,
}
}
