/*
 * Account storage figures: Quota is the total allowed and Used is the amount consumed.
 */
using System.Runtime.Serialization;

namespace Telmeria.API.Hubic
{
    public class Usage
    {
        [DataMemberAttribute(Name = "quota")]
        public readonly long Quota;

        [DataMemberAttribute(Name = "used")]
        public readonly long Used;

        /// <summary>
        /// Used is not checked against Quota, so it can exceed it.
        /// </summary>
        public Usage(long quota, long used){
            Quota = quota;
            Used = used;
        }
    }
}
