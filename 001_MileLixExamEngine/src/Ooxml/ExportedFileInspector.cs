/*
 * Checks file names given for exported files and identifies an exported file's format from its own
 * bytes. IsPlainFileName and ResolveInFolder limit a name to a single entry directly inside the
 * workbook's folder and report problems through an error message instead of throwing. Inspect
 * reads at most the first 8192 bytes and compares them with fixed signatures. It opens zip
 * containers to tell their formats apart, and reads text from files whose head has no zero bytes.
 * Exceptions during inspection are stored in the Error field instead of being thrown.
 */
namespace MileLix.ExamEngine.Ooxml
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using MileLix.Contracts.DTOs;

    /// <summary>Security gate and format detection for exported files. Never guesses content types.</summary>
    public static class ExportedFileInspector
    {
        /// <summary>
        /// Maximum number of characters ReadText returns: 256 × 1024 = 262144; longer text is cut
        /// at that point.
        /// </summary>
        private const int TextLimit = 256 * 1024;

        /// <summary>True when the name names exactly one file directly inside a folder.</summary>
        public static bool IsPlainFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return false;
            // Any separator or colon could point into another folder or drive, so such names are
            // refused outright.
            if (fileName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return false;
            // The ".." test also refuses names like "a..b", not only the parent-folder name
            // itself.
            if (fileName.Trim() == "." || fileName.Contains("..")) return false;
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // These characters are checked explicitly because the set from GetInvalidFileNameChars
            // differs between platforms.
            return fileName.IndexOfAny(new[] { '<', '>', '"', '|', '?', '*' }) < 0;
        }

        /// <summary>Joins <paramref name="fileName"/> onto the workbook's folder, or fails when it would leave it.</summary>
        public static string ResolveInFolder(string folder, string fileName, out string error)
        {
            error = null;
            if (!IsPlainFileName(fileName)) { error = "not a plain file name"; return null; }
            if (string.IsNullOrWhiteSpace(folder)) { error = "the workbook has not been saved to a folder"; return null; }
            // Trimming trailing separators lets the folder compare equal to the resolved file's
            // parent whether or not it was given with a trailing slash.
            string baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(baseFull, fileName));
            // The resolved file's parent must equal the base folder, ignoring case, so any name
            // that resolves elsewhere, including into a subfolder, is refused.
            if (!string.Equals((Path.GetDirectoryName(full) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                baseFull, StringComparison.OrdinalIgnoreCase))
            {
                error = "the file name points outside the workbook's folder";
                return null;
            }
            return full;
        }

        /// <summary>Reads the file's identity from its own bytes rather than its extension.</summary>
        public static ExportedFileInfo Inspect(string path)
        {
            ExportedFileInfo info = new ExportedFileInfo { FileName = Path.GetFileName(path), Folder = Path.GetDirectoryName(path) };
            try
            {
                FileInfo fi = new FileInfo(path);
                // A missing file is not an error: the info comes back with Exists false and only
                // the name and folder set.
                if (!fi.Exists) return info;
                info.Exists = true;
                info.Length = fi.Length;
                info.LastWriteUtc = fi.LastWriteTimeUtc;
                if (fi.Length == 0) { info.DetectedFormat = "empty"; return info; }

                // Example: a 500-byte file gives a 500-byte head, while any file of 8192 bytes or
                // more has only its first 8192 read.
                byte[] head = new byte[Math.Min(8192, fi.Length)];
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int read = 0;
                    // Read may return fewer bytes than requested, so it loops until the buffer is
                    // full or the stream ends.
                    while (read < head.Length) { int n = fs.Read(head, read, head.Length - read); if (n <= 0) break; read += n; }
                }

                // The signature checks run before the text test, so a file that begins with one of
                // them is never classed as text.
                if (StartsWith(head, Encoding.ASCII.GetBytes("%PDF-"))) info.DetectedFormat = "pdf";
                else if (StartsWith(head, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })) info.DetectedFormat = "xls";
                else if (StartsWith(head, new byte[] { 0x50, 0x4B, 0x03, 0x04 })) info.DetectedFormat = ZipFormat(path);
                else if (LooksLikeText(head))
                {
                    info.DetectedFormat = "text";
                    info.Text = ReadText(path);
                }
                else info.DetectedFormat = "unknown";
            }
            catch (Exception ex) { info.Error = ex.Message; }
            return info;
        }

        private static string ZipFormat(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    List<string> names = zip.Entries.Select(e => e.FullName.Replace('\\', '/').TrimStart('/')).ToList();
                    bool Has(string n) => names.Any(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
                    if (Has("xl/workbook.bin")) return "xlsb";
                    // A workbook.xml entry marks a workbook package, and any entry ending in
                    // vbaProject.bin makes it xlsm; workbook.bin is checked first, so xlsb takes
                    // precedence.
                    if (Has("xl/workbook.xml")) return names.Any(x => x.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)) ? "xlsm" : "xlsx";
                    if (names.Any(x => x.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase)) || Has("FixedDocumentSequence.fdseq") || Has("FixedDocSeq.fdseq")) return "xps";
                    // The mimetype entry name is matched exactly and with case, unlike the entry
                    // checks above.
                    ZipArchiveEntry mimetype = zip.Entries.FirstOrDefault(e => e.FullName == "mimetype");
                    if (mimetype != null)
                    {
                        using (var reader = new StreamReader(mimetype.Open(), Encoding.ASCII))
                            if (reader.ReadToEnd().Trim().IndexOf("opendocument.spreadsheet", StringComparison.OrdinalIgnoreCase) >= 0)
                                return "ods";
                    }
                    // A readable archive matching none of the checks is reported as plain zip; an
                    // unreadable one throws InvalidDataException and is reported as unknown.
                    return "zip";
                }
            }
            catch (InvalidDataException) { return "unknown"; }
        }

        private static bool LooksLikeText(byte[] head)
        {
            // Either leading byte pair counts as text outright, even though later bytes may be
            // zero; otherwise a single zero byte anywhere in the head means not text.
            if (head.Length >= 2 && ((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF))) return true;
            return head.All(b => b != 0);
        }

        private static string ReadText(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                char[] buffer = new char[TextLimit];
                // ReadBlock keeps reading until TextLimit characters or end of file, so the
                // returned string is never longer than TextLimit.
                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                return new string(buffer, 0, read);
            }
        }

        private static bool StartsWith(byte[] data, byte[] prefix)
        {
            // A head shorter than the signature cannot match, which covers files smaller than the
            // signature length.
            if (data.Length < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++) if (data[i] != prefix[i]) return false;
            return true;
        }
    }
}
