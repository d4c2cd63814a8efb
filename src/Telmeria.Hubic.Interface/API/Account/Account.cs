/*
 * Account profile data from the hubiC service, held in read-only fields that are set once by the
 * constructor. Each field carries a DataMember name that ties it to its serialized key, such as
 * "creationDate" for CreationDate.
 */
using System;
using System.Runtime.Serialization;

namespace Telmeria.API.Account
{
    public class Account
    {
        [DataMemberAttribute(Name = "email")]
        public readonly string Email;

        [DataMemberAttribute(Name = "firstname")]
        public readonly string Firstname;

        [DataMemberAttribute(Name = "activated")]
        public readonly bool Activated;

        [DataMemberAttribute(Name = "creationDate")]
        public readonly DateTime CreationDate;

        [DataMemberAttribute(Name = "language")]
        public readonly string Language;

        [DataMemberAttribute(Name = "status")]
        public readonly string Status;

        [DataMemberAttribute(Name = "offer")]
        public readonly string Offer;

        [DataMemberAttribute(Name = "lastname")]
        public readonly string Lastname;
        /// <summary>
        /// All fields are readonly, so this constructor is the only place code assigns them.
        /// Arguments are stored as given, so a null string stays null.
        /// </summary>
        public Account(string email, string firstname, bool activated, DateTime creationDate, string language, string status, string offer, string lastname) {
            Email = email;
            Firstname = firstname;
            Activated = activated;
            CreationDate = creationDate;
            Language = language;
            Status = status;
            Offer = offer;
            Lastname = lastname;
        }
    }
}
