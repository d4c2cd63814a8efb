/*
 * Whether a publication targets a directory ("dir") or a file ("file").
 */
using System.Runtime.Serialization;

namespace Telmeria.API.Hubic {
public enum PublicationTypeEnum {
	[EnumMemberAttribute(Value="dir")]
	Dir,
	[EnumMemberAttribute(Value="file")]
	File,
}
}
