namespace CeUpgraderWeb.Auth
{
    /// <summary>
    /// Пользователь: тело запроса Login и запись таблицы Users
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
    }
}
