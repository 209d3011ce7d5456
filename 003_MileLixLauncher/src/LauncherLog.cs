/*
 * Appends each message as a time-stamped line to grading.log under the local application data
 * folder, creating that folder first and silently dropping any message whose write fails.
 */
using System;
using System.IO;

namespace MileLix.Launcher
{
    internal static class LauncherLog
    {
        public static string AppDataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MileLix");

        public static void Write(string message)
        {
            try
            {
                Directory.CreateDirectory(AppDataDir);
                File.AppendAllText(Path.Combine(AppDataDir, "grading.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] {message}\r\n");
            }
            catch { }
        }
    }
}
