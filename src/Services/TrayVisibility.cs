using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Lorsalio.Services
{
    /// <summary>Whether Windows shows the tray icon beside the clock or among the hidden icons.</summary>
    public static class TrayVisibility
    {
        const string SettingsKey = @"Control Panel\NotifyIconSettings";

        /// <summary>True where Windows keeps no NotifyIconSettings at all, so no hint is shown there.</summary>
        public static bool IsIconPromoted()
        {
            try
            {
                using (var root = Registry.CurrentUser.OpenSubKey(SettingsKey, false))
                {
                    if (root == null) return true;
                    string exe = Environment.ProcessPath ?? "";
                    foreach (string name in root.GetSubKeyNames())
                    {
                        using (var k = root.OpenSubKey(name, false))
                        {
                            if (k != null && IsThisExecutable(k.GetValue("ExecutablePath") as string, exe))
                                return k.GetValue("IsPromoted") is int promoted && promoted == 1;
                        }
                    }
                    return false;
                }
            }
            catch { return true; }
        }

        /// <summary>Windows writes a path inside a known folder with the folder's GUID in place of
        /// its location, e.g. "{GUID}\Programs\Lorsalio\Lorsalio.exe"; the rest must then end the
        /// executable's path.</summary>
        static bool IsThisExecutable(string stored, string exe)
        {
            if (string.IsNullOrEmpty(stored)) return false;
            if (string.Equals(stored, exe, StringComparison.OrdinalIgnoreCase)) return true;
            int close = stored.IndexOf('}');
            return stored[0] == '{' && close > 0 && exe.EndsWith(stored.Substring(close + 1), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Opens Settings > Personalization > Taskbar.</summary>
        public static void OpenTaskbarSettings()
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true }); }
            catch { }
        }
    }
}
