/*
 * Agreement text paired with the URL of its PDF copy, both stored as given.
 */
using System.Runtime.Serialization;

namespace Telmeria.API.Hubic
{
    public class HubicAgreements
    {
        [DataMemberAttribute(Name = "pdfUrl")]
        public readonly string PdfUrl;

        [DataMemberAttribute(Name = "agreement")]
        public readonly string Agreement;

        public HubicAgreements(string pdfUrl, string agreement)
        {
            PdfUrl = pdfUrl;
            Agreement = agreement;
        }
    }
}
