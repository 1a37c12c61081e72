/*
 * Reads and sets the WebBrowser control's IE emulation for this program (the
 * FEATURE_BROWSER_EMULATION key of the current user), and reads the installed IE version.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace Performer_Application_v5.x.Browser
{
    public static class BrowserEmulation
    {
        private const string EmulationKey = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        private const string ExplorerKey = @"Software\Microsoft\Internet Explorer";

        private static string ProgramName
        {
            get { return System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName); }
        }

        public static bool IsBrowserEmulationSet()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EmulationKey))
                {
                    return key != null && key.GetValue(ProgramName) != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the WebBrowser control emulate the installed IE version (e.g. 11000 for IE 11).
        /// </summary>
        public static bool SetBrowserEmulationVersion()
        {
            int version = GetInternetExplorerMajorVersion();
            if (version < 7)
                return false;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(EmulationKey))
                {
                    key.SetValue(ProgramName, version * 1000, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The installed IE major version, or 0 when it can't be read. IE 10 and later keep it in
        /// svcVersion, older ones in Version.
        /// </summary>
        public static int GetInternetExplorerMajorVersion()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ExplorerKey))
                {
                    if (key == null)
                        return 0;
                    string version = (key.GetValue("svcVersion") ?? key.GetValue("Version") ?? "").ToString();
                    int major;
                    return int.TryParse(version.Split('.')[0], out major) ? major : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
