/*
 * Maps JSON error bodies onto private fields: ApplicationError reads "message"; AuthError parses
 * "error" by enum member name and keeps "error_description".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Telmeria.API.OAuth
{
    internal struct ApplicationError
    {
        [JsonProperty("message")]
        private string Message;
    }

    internal struct AuthError
    {
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("error")]
        private ErrorDescriptionEnum Error;

        [JsonProperty("error_description")]
        private string ErrorDescription;
    }
}
