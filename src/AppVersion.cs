/*
 * Holds the built-in version string, exposes the update, version and changelog addresses from the
 * current remote config, and parses version text for comparison.
 */
using System;

namespace EvnoRex
{
    public class AppVersion
    {
        public const string CurrentVersion = "2.0";
        public static string UpdateUrl => RemoteConfigService.Current.Config.AppUpdateUrl;
        public static string VersionUrl => RemoteConfigService.Current.Config.AppVersionUrl;
        public static string ChangelogUrl
        {
            get
            {
                var cfg = RemoteConfigService.Current.Config;
                if (!string.IsNullOrWhiteSpace(cfg.AppChangelogUrl))
                    return cfg.AppChangelogUrl;
                // With no configured changelog address, trailing slashes are trimmed from the main
                // server URL, so exactly one slash precedes the fixed path.
                return cfg.MainServerUrl.TrimEnd('/') + "/app/changelog.txt";
            }
        }
        
        public static Version ParseVersion(string version)
        {
            return Version.Parse(version.Trim());
        }
    }
}
