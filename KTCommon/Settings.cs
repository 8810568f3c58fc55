using System.Configuration;

namespace KTCommon
{
    /// <summary>
    /// The connection and the user, read from the program's config file (appSettings). UserId and
    /// Password take what the user types in CredentialsForm.
    /// </summary>
    public static class Settings
    {
        public static string Server = ConfigurationManager.AppSettings["Server"];
        public static int Port = (int)Utils.StrToDouble(ConfigurationManager.AppSettings["Port"], 0);
        public static string UserId = ConfigurationManager.AppSettings["UserId"];
        public static string Password = ConfigurationManager.AppSettings["Password"];
    }
}
