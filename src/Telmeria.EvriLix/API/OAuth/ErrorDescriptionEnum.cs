using System.Diagnostics.CodeAnalysis;

namespace Telmeria.API.OAuth
{
// ReSharper disable InconsistentNaming
    /// <summary>
    /// An error message description enumeration.
    /// </summary>
    /// <remarks>
    /// Instances of this enum are holding values retrieved from a JSON
    /// serialization of an <see cref="AuthError"/>. 
    /// <para>
    /// For more details, read
    /// http://tools.ietf.org/html/rfc6749#section-5.2
    /// </para>
    /// </remarks>
    internal enum ErrorDescriptionEnum
    {
        /// <summary>
        /// Member names must match the wire strings exactly, as StringEnumConverter maps them by
        /// name; renaming a member breaks reading replies.
        /// </summary>
        invalid_request,
        invalid_client,
        invalid_grant,
        invalid_token,
        unauthorized_client,
        access_denied,
        unsupported_response_type,
        unsupported_grant_type,
        insufficient_scope,
        invalid_scope,
        server_error,
        temporarily_unavailable,
    };
// ReSharper restore InconsistentNaming
}
