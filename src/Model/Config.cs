/*
 * Exposes each appSettings key through its own static getter, read afresh on every call with no
 * caching or defaults. A missing key gives null from the string getters. The boolean getters are
 * true only for the exact lowercase text "true", so "True", "1" or a missing key all count as
 * false.
 */
namespace DrariVex.Model
{
    using System.Configuration;

    /// <summary>
    /// Settings of the patcher, read from appSettings in DrariVex.exe.config beside the exe.
    /// </summary>
    internal static class Config
    {
        /// <summary>
        /// The value is returned as stored; no trimming or URL check happens here.
        /// </summary>
        public static string GetPatchlist() => ConfigurationManager.AppSettings["Patchlist"];

        public static string GetClientdata() => ConfigurationManager.AppSettings["Clientdata"];

        public static string GetNews() => ConfigurationManager.AppSettings["News"];

        public static bool IsNewsEnabled() => ConfigurationManager.AppSettings["NewsEnabled"] == "true";

        public static bool IsNewsOnUpdate() => ConfigurationManager.AppSettings["NewsOnUpdate"] == "true";

        public static string getHomepage() => ConfigurationManager.AppSettings["Homepage"];

        public static string getDiscord() => ConfigurationManager.AppSettings["Discord"];

        public static string getVoteForCoins() => ConfigurationManager.AppSettings["VoteForCoins"];

        public static string GetStartFile() => ConfigurationManager.AppSettings["StartFile"];

        public static string GetConfigFile() => ConfigurationManager.AppSettings["ConfigFile"];

        public static bool isCLoseOnStart() => ConfigurationManager.AppSettings["CloseOnStart"] == "true";

        public static string getPrivateKey() => ConfigurationManager.AppSettings["PrivateKey"];

        public static string getUserAgent() => ConfigurationManager.AppSettings["UserAgent"];
    }
}
