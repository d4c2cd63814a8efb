/*
 * Storage access data: a token, the endpoint it applies to, and an expiry.
 */
using System.Runtime.Serialization;

namespace Telmeria.API.Hubic
{
    public class Credentials
    {
        [DataMemberAttribute(Name = "token")]
        public readonly string Token;

        [DataMemberAttribute(Name = "endpoint")]
        public readonly string Endpoint;

        /// <summary>
        /// The expiry is kept as the raw string and is never parsed into a date here.
        /// </summary>
        [DataMemberAttribute(Name = "expires")]
        public readonly string Expires;

        public Credentials(string token, string endpoint, string expires){
            Token = token;
            Endpoint = endpoint;
            Expires = expires;
        }
    }
}
