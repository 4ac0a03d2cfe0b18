/*
 * Stand-in for the MicNotes product's own NSIS installer (engine.exe), the uninstaller it leaves
 * in the install folder and the app itself; none of them can be had, so this one program plays
 * all three. It does the file, registry and log work that Setup checks and nothing more:
 *   /S /currentuser /D=<folder>   installs into <folder>, logging to MICNOTES_SETUP_LOG
 *   /S _?=<folder>                uninstalls <folder>, logging to MICNOTES_UNINSTALL_LOG
 *   anything else                 acts as the installed app and only says so
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace MicNotesEngine {
    internal static class Program {
        /// <summary>
        /// Must match Setup's AppKey, since DetectInstallation reads both keys under it.
        /// </summary>
        private const string AppKey = "f0c325d6-a4ad-5668-9005-076d54ff3fae";
        private const string AppExe = "MicNotes.exe";
        private const string UninstallExe = "Uninstall MicNotes.exe";
        private const string SoftwareKey = @"Software\" + AppKey;
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppKey;

        private static int Main() {
            // The folder is the rest of the command line after the switch, spaces included, as
            // NSIS reads /D= and _?=; Mono quotes an argument that holds spaces, hence the Trim.
            string line = Environment.CommandLine;
            int install = line.IndexOf("/D=", StringComparison.Ordinal);
            int uninstall = line.IndexOf("_?=", StringComparison.Ordinal);
            if (install < 0 && uninstall < 0) {
                Console.WriteLine("MicNotes 的替身程序：真正的应用不属于本项目。");
                return 0;
            }
            string logPath = Environment.GetEnvironmentVariable(install >= 0 ? "MICNOTES_SETUP_LOG" : "MICNOTES_UNINSTALL_LOG");
            try {
                string directory = line.Substring((install >= 0 ? install : uninstall) + 3).Trim().Trim('"');
                if (install >= 0) Install(directory, logPath);
                else Uninstall(directory, logPath);
                return 0;
            } catch (Exception x) {
                Log(logPath, x.ToString());
                return 1;
            }
        }

        private static void Install(string directory, string logPath) {
            Log(logPath, "stage 15  Copying files to " + directory);
            Directory.CreateDirectory(directory);
            string self = typeof(Program).Assembly.Location;
            File.Copy(self, Path.Combine(directory, AppExe), true);
            File.Copy(self, Path.Combine(directory, UninstallExe), true);
            Log(logPath, "stage 90  Files in place");
            using (RegistryKey app = Registry.CurrentUser.CreateSubKey(SoftwareKey))
                app.SetValue("InstallLocation", directory);
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
                entry.SetValue("DisplayVersion", typeof(Program).Assembly.GetName().Version.ToString());
            // An update passes no variable, which leaves the shortcut as it is.
            string shortcut = Environment.GetEnvironmentVariable("MICNOTES_SETUP_SHORTCUT");
            if (shortcut == "1")
                File.WriteAllText(ShortcutPath(), "[InternetShortcut]\r\nURL=" + new Uri(Path.Combine(directory, AppExe)).AbsoluteUri + "\r\n");
            else if (shortcut == "0")
                File.Delete(ShortcutPath());
        }

        private static void Uninstall(string directory, string logPath) {
            Log(logPath, "stage 65  Removing files from " + directory);
            File.Delete(Path.Combine(directory, AppExe));
            File.Delete(Path.Combine(directory, UninstallExe));
            File.Delete(ShortcutPath());
            Registry.CurrentUser.DeleteSubKeyTree(SoftwareKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0)
                Directory.Delete(directory);
        }

        /// <summary>
        /// A URL shortcut is plain text, so it is written the same way on Windows and under Mono.
        /// </summary>
        private static string ShortcutPath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MicNotes.url");
        }

        /// <summary>
        /// Opens and closes the log for each line, sharing it for reading and writing, so Setup
        /// can poll and append to it meanwhile. UTF-16 matches Setup's reader.
        /// </summary>
        private static void Log(string logPath, string text) {
            if (string.IsNullOrEmpty(logPath)) return;
            using (FileStream file = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (StreamWriter writer = new StreamWriter(file, Encoding.Unicode))
                writer.WriteLine(text);
        }
    }
}
