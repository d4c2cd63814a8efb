/*
 * A published link to a stored object, held in read-only fields. Mode and Type use the Hubic
 * publication enums, whose EnumMember values ("ro", "dir", "file") give the strings used on the
 * wire.
 */
using System;
using System.Runtime.Serialization;

namespace Telmeria.API.Account
{
    public class Link
    {
        [DataMemberAttribute(Name = "creationDate")]
        public readonly DateTime CreationDate;

        [DataMemberAttribute(Name = "indirectUrl")]
        public readonly string IndirectUrl;

        [DataMemberAttribute(Name = "mode")]
        public readonly Telmeria.API.Hubic.PublicationModeEnum Mode;

        [DataMemberAttribute(Name = "type")]
        public readonly Telmeria.API.Hubic.PublicationTypeEnum Type;

        [DataMemberAttribute(Name = "container")]
        public readonly string Container;

        [DataMemberAttribute(Name = "expirationDate")]
        public readonly DateTime ExpirationDate;

        [DataMemberAttribute(Name = "uri")]
        public readonly string Uri;

        /// <summary>
        /// Values are stored without checks. Nothing here ensures that ExpirationDate falls after
        /// CreationDate, or that Uri and IndirectUrl are non-null.
        /// </summary>
        public Link(DateTime creationDate, string indirectUrl, Telmeria.API.Hubic.PublicationModeEnum mode, Telmeria.API.Hubic.PublicationTypeEnum type, string container, DateTime expirationDate, string uri)
        {
            CreationDate = creationDate;
            IndirectUrl = indirectUrl;
            Mode = mode;
            Type = type;
            Container = container;
            ExpirationDate = expirationDate;
            Uri = uri;
        }
    }
}
