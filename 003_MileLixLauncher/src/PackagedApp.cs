using System;
using System.Runtime.InteropServices;
using System.Text;
using MileLix.Launcher;

namespace MileLix.Launcher
{
    /// <summary>
    /// Did Windows launch us from a Microsoft Store package.
    ///
    /// A Store package is installed and kept current BY THE STORE, so PackagedApp is what gates
    /// TurnOffUpdateCheck() in MainForm.
    /// </summary>
    internal static class PackagedApp
    {
        /// <summary>
        /// Read once, lazily; every later IsPackaged check reuses the result, including a null.
        /// </summary>
        private static readonly Lazy<string> _fullName = new Lazy<string>(ReadFullName);

        public static string FullName => _fullName.Value;
        public static bool IsPackaged => FullName != null;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        private static string ReadFullName()
        {
            try
            {
                int length = 0;
                // The first call with a null buffer and zero length only asks how long the name
                // is.
                int result = GetCurrentPackageFullName(ref length, null);
                if (result == 15700)                       // APPMODEL_ERROR_NO_PACKAGE — the normal case.
                    return null;
                // Any other code, or a nonpositive length, is logged and treated as unpackaged
                // rather than failing startup.
                if (result != 122 || length <= 0)          // 122 = ERROR_INSUFFICIENT_BUFFER is the answer we want.
                {
                    LauncherLog.Write($"[Package] GetCurrentPackageFullName returned {result}; treated as not packaged");
                    return null;
                }
                // The length returned includes the terminating null, so this capacity holds the
                // whole name.
                var buffer = new StringBuilder(length);
                result = GetCurrentPackageFullName(ref length, buffer);
                if (result != 0)
                {
                    LauncherLog.Write($"[Package] GetCurrentPackageFullName returned {result}; treated as not packaged");
                    return null;
                }
                return buffer.ToString();
            }
            catch (EntryPointNotFoundException)
            {
                return null;    // Older Windows without the packages API.
            }
            catch (DllNotFoundException)
            {
                // Any failure of the API means the app runs unpackaged, so the update check stays
                // on.
                return null;
            }
        }
    }
}
