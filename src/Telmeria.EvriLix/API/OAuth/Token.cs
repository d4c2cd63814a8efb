/*
 * Token grant from the OAuth token endpoint, read from JSON through the snake_case names given in
 * its attributes.
 */
namespace Telmeria.API.OAuth
{
    using Newtonsoft.Json;

    internal struct Token
    {
        [JsonProperty("token_type")]
        public readonly string TokenType;
        [JsonProperty("access_token")]
        public readonly string AccessToken;
        [JsonProperty("refresh_token")]
        public readonly string RefreshToken;
        [JsonProperty("expires_in")]
        public readonly int ExpiresIn;

        /// <summary>
        /// Used to rebuild a token when a renewal keeps the previous refresh token.
        /// </summary>
        public Token(string tokenType, string accessToken, string refreshToken, int expiresIn)
        {
            this.TokenType = tokenType;
            this.AccessToken = accessToken;
            this.RefreshToken = refreshToken;
            this.ExpiresIn = expiresIn;
        }
    }
}
