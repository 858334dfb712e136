/*
 * Keeps one issued token per user name in a single process-wide instance. Each entry holds only
 * the token's encoded payload and an expiry in UTC. AddToken replaces any earlier entry for that
 * name, setting the expiry to now plus AuthOptions.LIFETIME, and RefreshToken moves an entry's
 * expiry forward the same way. A lookup by token scans every entry for a matching payload.
 */
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace CeUpgraderWeb.Auth
{
    /// <summary>
    /// Потокобезопасное хранилище выданных токенов, по одному на имя пользователя
    /// </summary>
    public class TokenStorage
    {
        public static TokenStorage TokenStorageInstance { get; } = new TokenStorage();

        private readonly ConcurrentDictionary<string, UserToken> _tokens = new ConcurrentDictionary<string, UserToken>();

        public void AddToken(string userName, SecurityToken token)
        {
            _tokens[userName] = new UserToken { Payload = Payload(token), TokenDate = DateTime.UtcNow.Add(AuthOptions.LIFETIME) };
        }

        /// <summary>
        /// The validator passes a freshly parsed token, so entries are matched by the encoded payload.
        /// </summary>
        public UserToken GetUserToken(SecurityToken token)
        {
            var payload = Payload(token);
            // Tokens other than JwtSecurityToken or JsonWebToken give a null payload. Such a token
            // matches only an entry that was also stored with a null payload.
            return _tokens.Values.FirstOrDefault(t => t.Payload == payload);
        }

        public void RefreshToken(UserToken token)
        {
            // Changes the entry object in place, so the dictionary sees the new expiry without the
            // entry being added again.
            token.TokenDate = DateTime.UtcNow.Add(AuthOptions.LIFETIME);
        }

        public void RemoveToken(string userName)
        {
            // Removing a name that has no entry has no effect.
            _tokens.TryRemove(userName, out _);
        }

        private static string Payload(SecurityToken token) => token switch
        {
            JwtSecurityToken jwt => jwt.EncodedPayload,
            JsonWebToken json => json.EncodedPayload,
            _ => null
        };

        public class UserToken
        {
            public string Payload { get; init; }
            /// <summary>
            /// Срок действия (UTC)
            /// </summary>
            public DateTime TokenDate { get; set; }
        }
    }
}
