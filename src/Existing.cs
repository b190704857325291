/*
 * Looks for a previous install of this product for the current user, returning its folder and
 * version, or null when none is found. It scans the per-user Uninstall registry entries for the
 * first display name the code matches, takes the folder of the executable named in that entry's
 * UninstallString, and reads DisplayVersion, which may be null. Any exception during the scan ends
 * it with null.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace EmberSetup
{
    internal class Existing
    {
        public string Folder;
        public string Version;

        public static Existing Find()
        {
            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (root == null) return null;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        using (RegistryKey k = root.OpenSubKey(name))
                        {
                            string disp = k == null ? null : k.GetValue("DisplayName") as string;
                            if (disp == null || !(disp == "Fireleaf" || disp.StartsWith("Fireleaf ") || disp == "Ember" || disp.StartsWith("Ember "))) continue;
                            string uninst = k.GetValue("UninstallString") as string ?? "";
                            string exe = uninst.StartsWith("\"")
                                ? uninst.Substring(1, Math.Max(0, uninst.IndexOf('"', 1) - 1))
                                : uninst.Split(new char[] { ' ' })[0];
                            string folder = string.IsNullOrEmpty(exe) ? null : Path.GetDirectoryName(exe);
                            if (folder == null) continue;
                            return new Existing { Folder = folder, Version = k.GetValue("DisplayVersion") as string };
                        }
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
