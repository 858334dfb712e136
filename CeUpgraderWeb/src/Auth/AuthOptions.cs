using System;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

namespace CeUpgraderWeb.Auth
{
    /// <summary>
    /// Token parameters are static, so signing and validation share one issuer, audience, key and
    /// lifetime.
    /// </summary>
    public class AuthOptions: AuthenticationSchemeOptions
    {
        public static string ISSUER { get; } = "SOFT OBLATIA CeUpgrader";
        public static string AUDIENCE { get; } = "WEB CLIENT";
        
        // Made anew at each start: issued tokens live only in the in-memory token storage.
        private static byte[] KEY { get; } = RandomNumberGenerator.GetBytes(32);

        /// <summary>
        /// Tokens issued with this lifetime expire one hour after issue.
        /// </summary>
        public static TimeSpan LIFETIME { get; } = TimeSpan.FromHours(1);

        public AuthOptions() 
        {
            
        }

        public static SymmetricSecurityKey SymmetricSecurityKey()
        {
            // HMAC-SHA256 signing needs at least 32 bytes.
            return new SymmetricSecurityKey(KEY);
        }
    }
}
