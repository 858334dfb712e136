using System;
using System.Text;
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
        
        private static string KEY { get; } = "<JWT_SIGNING_KEY_PLACEHOLDER_AT_LEAST_32_CHARACTERS_LONG>";

        /// <summary>
        /// Tokens issued with this lifetime expire one hour after issue.
        /// </summary>
        public static TimeSpan LIFETIME { get; } = TimeSpan.FromHours(1);

        public AuthOptions() 
        {
            
        }

        public static SymmetricSecurityKey SymmetricSecurityKey()
        {
            // The key bytes come from ASCII encoding, so any non-ASCII character in KEY becomes
            // '?'. HMAC-SHA256 signing needs at least 32 bytes.
            return new SymmetricSecurityKey(Encoding.ASCII.GetBytes(KEY));
        }
    }
}
