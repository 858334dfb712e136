/*
 * Issues and revokes JWT bearer tokens for the API. Login checks the posted name and password
 * through UserLoader and builds a ClaimsIdentity whose only claim is the user name. It then signs
 * a token with HMAC-SHA256 using AuthOptions, records it in the shared TokenStorage under that
 * name and returns the encoded string. Logout removes the stored token by the name read from the
 * authenticated caller. CheckToken answers 200 only after the [Authorize] pipeline accepts the
 * token.
 */
using CeUpgraderWeb.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace CeUpgraderWeb.Controllers
{
    /// <summary>
    /// Routes resolve per action, e.g. POST api/Auth/Login. Without [ApiController], the user
    /// parameter must be marked [FromBody] to be read from JSON, and model errors are not turned
    /// into automatic 400s.
    /// </summary>
    [Controller]
    [Route("api/[controller]/[action]")]
    public class AuthController : ControllerBase
    {
        private ILogger Logger { get; }
        /// <summary>
        /// Login adds to this storage and Logout removes from it, both keyed by the same user name.
        /// </summary>
        private readonly TokenStorage _tokenStorage;

        /// <summary>
        /// Контроллер авторизации
        /// </summary>
        /// <param name="tokenStorage">Потокобезопасное хранилище токенов</param>
        /// <param name="logger">Логгер</param>
        public AuthController(TokenStorage tokenStorage, ILogger<AuthController> logger)
        {
            _tokenStorage = tokenStorage;
            Logger = logger;
        }

        /// <summary>
        /// Запрос авторизации
        /// </summary>
        /// <param name="user">пользователь с логином и паролем</param>
        /// <returns>Токен</returns>
        [HttpPost]
        public IActionResult Login([FromBody]User user)
        {
            var identity = GetIdentity(user);

            Logger.LogInformation("Попытка авторизации: {0}", user.Name);

            if (identity == null)
            {
                Logger.LogInformation($"Ошибка авторизации: {user.Name}");
                // Returned whenever GetUser finds no match, so the message does not say whether
                // the name or the password failed.
                return BadRequest(new { errorText = "Invalid username or password." });
            }

            var securityToken = GetSecurityToken(identity);
            // Serialises the signed token to compact header.payload.signature form for the client,
            // while the token object itself is what gets stored.
            var encodedToken = new JwtSecurityTokenHandler().WriteToken(securityToken);
            _tokenStorage.AddToken(identity.Name, securityToken);

            var userInfo = new
            {
                access_token = encodedToken,
                username = identity.Name
            };

            Logger.LogInformation($"Успешная авторизация: {user.Name}");

            return Ok(userInfo);
        }

        /// <summary>
        /// Проверка валидности токена
        /// </summary>
        /// <returns>200, если токен валиден</returns>
        [Authorize]
        [HttpPost]
        public IActionResult CheckToken()
        {
            return Ok();
        }

        /// <summary>
        /// Выход пользователя
        /// </summary>
        /// <returns>200 при успешном выходе. 400, если кто-то попытался выйти из пустой сессии</returns>
        [Authorize]
        [HttpPost]
        public IActionResult Logout()
        {
            // Comes from the name claim inside the validated token, which GetIdentity set to the
            // user's name at login.
            var username = this.HttpContext.User.Identity.Name;

            if (username == null)
                return BadRequest("empty username");

            _tokenStorage.RemoveToken(username);
            return Ok();
        }

        /// <summary>
        /// Получить JWT-токен
        /// </summary>
        /// <param name="claims">Набор claims</param>
        private JwtSecurityToken GetSecurityToken(ClaimsIdentity claims)
        {
            // One timestamp feeds both bounds, so validity runs exactly LIFETIME from issuance. If
            // LIFETIME were 30 minutes, a token issued now would stop validating 30 minutes later.
            var now = DateTime.UtcNow;
            return new JwtSecurityToken(
                    issuer: AuthOptions.ISSUER,
                    audience: AuthOptions.AUDIENCE,
                    notBefore: now,
                    claims: claims.Claims,
                    expires: now.Add(AuthOptions.LIFETIME),
                    signingCredentials: new SigningCredentials(AuthOptions.SymmetricSecurityKey(),
                        SecurityAlgorithms.HmacSha256));
        }

        /// <summary>
        /// Получить claims по запросу
        /// </summary>
        /// <param name="requestUser">Пользователь запроса</param>
        /// <returns>claims</returns>
        private ClaimsIdentity GetIdentity(User requestUser)
        {
            var user = UserLoader.Loader.GetUser(requestUser.Name, requestUser.Password);
            if (user == null)
                return null;

            // A null user name becomes an empty string because a Claim cannot hold a null value.
            var claims = new List<Claim>()
                {
                    new Claim(ClaimsIdentity.DefaultNameClaimType, user.Name ?? string.Empty)
                };

            // Passing DefaultNameClaimType as the name claim type is what makes identity.Name in
            // Login return this claim's value.
            return new ClaimsIdentity(claims, "Token",
                ClaimsIdentity.DefaultNameClaimType,
                ClaimsIdentity.DefaultRoleClaimType);
        }
    }
}
