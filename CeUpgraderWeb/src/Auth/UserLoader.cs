using System.Linq;

namespace CeUpgraderWeb.Auth
{
    /// <summary>
    /// Поиск пользователя в таблице Users; пароль сравнивается в том виде, в каком хранится
    /// </summary>
    public class UserLoader
    {
        public static UserLoader Loader { get; } = new UserLoader();

        public User GetUser(string name, string password)
        {
            using var db = new AuthDBContext();
            return db.Users.FirstOrDefault(u => u.Name == name && u.Password == password);
        }
    }
}
