using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using System;


namespace CeUpgraderWeb
{
    public static class AuthConfigure
    {
        /// <summary>
        /// Registers token storage and bearer authentication; call once during service setup.
        /// </summary>
        public static IServiceCollection ConfigureAuthorize(this IServiceCollection services)
        {
            // The singleton shares the static storage instance, so the validator and injected
            // consumers see the same tokens.
            services.AddSingleton(d => Auth.TokenStorage.TokenStorageInstance);

            services.AddAuthentication("Bearer")
                .AddJwtBearer(options =>
                {
                    // Token metadata may then be fetched over plain HTTP.
                    options.RequireHttpsMetadata = false;
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        // укзывает, будет ли валидироваться издатель при валидации токена
                        ValidateIssuer = true,
                        // строка, представляющая издателя
                        ValidIssuer = Auth.AuthOptions.ISSUER,

                        // будет ли валидироваться потребитель токена
                        ValidateAudience = true,
                        // установка потребителя токена
                        ValidAudience = Auth.AuthOptions.AUDIENCE,

                        // будет ли валидироваться время существования
                        ValidateLifetime = true,
                        LifetimeValidator = (DateTime? notBefore, DateTime? expires, SecurityToken tokenToValidate, TokenValidationParameters param) =>
                        {

                            // Expiry comes from the stored token's own date, not the JWT exp
                            // claim, so a token unknown to the storage is always rejected.
                            var storage = Auth.TokenStorage.TokenStorageInstance;
                            var token = storage.GetUserToken(tokenToValidate);
                            if (token != null)
                            {
                                // Only a token that has not yet expired is refreshed, so an expired
                                // one stays refused on every later request.
                                var date = token.TokenDate;
                                if (date > DateTime.UtcNow)
                                    storage.RefreshToken(token);
                                return date > DateTime.UtcNow;
                            }
                            return false;
                        },

                        // установка ключа безопасности
                        IssuerSigningKey = Auth.AuthOptions.SymmetricSecurityKey(),
                        // валидация ключа безопасности
                        ValidateIssuerSigningKey = true,
                        ClockSkew = TimeSpan.Zero
                    };
                });

            return services;
        }
    }
}
