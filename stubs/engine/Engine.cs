// Stand-in for the product's setup engine, which is not part of this repository. The installer
// embeds it as engine.exe and runs it as "/S /currentuser [--no-desktop-shortcut]
// [--ember-startup] /D=<folder>". It does the part of the engine's work that the installer relies
// on: the main exe in the folder, the desktop shortcut, the startup entry and the uninstall entry.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace EmberSetup.Engine
{
    internal static class Program
    {
        private const string Product = "Fireleaf", Exe = "Fireleaf.exe";

        private static int Main()
        {
            // The folder is the whole rest of the line after /D=, spaces included, as the real
            // engine reads it.
            string line = Environment.CommandLine;
            int at = line.IndexOf(" /D=", StringComparison.Ordinal);
            if (at < 0) return 2;
            string folder = line.Substring(at + 4);
            string exe = Path.Combine(folder, Exe);

            // A copy of this stand-in serves as the product's main exe.
            Directory.CreateDirectory(folder);
            File.Copy(Assembly.GetExecutingAssembly().Location, exe, true);

            if (line.IndexOf(" --no-desktop-shortcut", StringComparison.Ordinal) < 0)
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                File.WriteAllText(Path.Combine(desktop, Product + ".url"), "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\n");
            }

            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (line.IndexOf(" --ember-startup", StringComparison.Ordinal) >= 0) run.SetValue(Product, "\"" + exe + "\"");
                else run.DeleteValue(Product, false);
            }

            // This is the entry the installer's Existing.Find reads on its next run.
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Product))
            {
                entry.SetValue("DisplayName", Product);
                entry.SetValue("DisplayVersion", Version());
                entry.SetValue("UninstallString", "\"" + exe + "\"");
            }
            return 0;
        }

        // The version line of the installer's meta.txt, which is embedded here too.
        private static string Version()
        {
            using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("meta.txt")))
            {
                foreach (string line in reader.ReadToEnd().Split('\n'))
                    if (line.Trim().StartsWith("version=")) return line.Trim().Substring(8);
            }
            return "";
        }
    }
}
