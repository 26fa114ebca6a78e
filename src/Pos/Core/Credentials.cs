namespace Brinevex.Pos.Core
{
    /// <summary>
    /// The SQL Server login, set by the program at start from its settings.
    /// </summary>
    public static class Credentials
    {
        public static string UserName { get; set; }

        public static string Password { get; set; }
    }
}
