using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MileLix.Launcher.ExcelBridge;
using Excel = Microsoft.Office.Interop.Excel;

namespace MileLix.Tests.Engine
{
    /// <summary>A temporary folder, deleted when disposed.</summary>
    internal sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) makes each instance's folder unique
        /// under the system temp folder.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "milelix-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        /// <summary>
        /// Creates the parent folders and writes the file only when text is given. Without text it
        /// just returns the full path, ready for Xlsx.Save.
        /// </summary>
        public string File(string relative, string text = null)
        {
            var full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            if (text != null) System.IO.File.WriteAllText(full, text);
            return full;
        }

        /// <summary>
        /// Deletes recursively; Directory.Delete throws if the folder is already gone.
        /// </summary>
        public void Dispose() { Directory.Delete(Path, true); }
    }

    /// <summary>Writes tiny .xlsx packages from XML strings.</summary>
    internal static class Xlsx
    {
        private const string Ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
                                  + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";

        /// <summary>
        /// The parts of a workbook with the given sheets (name, inner XML of the worksheet). A name may carry
        /// more attributes of its sheet element, as in <c>Old" state="hidden</c>.
        /// </summary>
        public static Dictionary<string, string> Book(string workbookInner, params (string Name, string Body)[] sheets)
        {
            var parts = new Dictionary<string, string> { ["_rels/.rels"] = Rels(("rId1", "officeDocument", "xl/workbook.xml")) };
            var sheetList = new StringBuilder();
            for (int i = 1; i <= sheets.Length; i++)
            {
                sheetList.Append($"<sheet name=\"{sheets[i - 1].Name}\" sheetId=\"{i}\" r:id=\"rId{i}\"/>");
                parts[$"xl/worksheets/sheet{i}.xml"] = $"<worksheet {Ns}>{sheets[i - 1].Body}</worksheet>";
            }
            // workbookInner follows the sheets element, e.g. definedNames or bookViews markup.
            parts["xl/workbook.xml"] = $"<workbook {Ns}><sheets>{sheetList}</sheets>{workbookInner}</workbook>";
            parts["xl/_rels/workbook.xml.rels"] = Rels(Enumerable.Range(1, sheets.Length)
                .Select(i => ("rId" + i, "worksheet", $"worksheets/sheet{i}.xml")).ToArray());
            return parts;
        }

        /// <summary>
        /// Wraps inner XML in a root carrying the main and r namespaces, e.g. Part("sst",
        /// "&lt;si&gt;&lt;t&gt;x&lt;/t&gt;&lt;/si&gt;") for xl/sharedStrings.xml.
        /// </summary>
        public static string Part(string root, string inner, string attributes = "") => $"<{root} {Ns} {attributes}>{inner}</{root}>";

        public static string Rels(params (string Id, string Type, string Target)[] rels)
        {
            return "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                   + string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{r.Type}\" Target=\"{r.Target}\"/>"))
                   + "</Relationships>";
        }

        /// <summary>
        /// Each key becomes a zip entry name and its value the entry's text. The archive is
        /// complete only once the using block disposes it, so the path is returned after it.
        /// File.Create overwrites an existing file.
        /// </summary>
        public static string Save(string path, Dictionary<string, string> parts)
        {
            using (var zip = new ZipArchive(System.IO.File.Create(path), ZipArchiveMode.Create))
            {
                foreach (var part in parts)
                    using (var writer = new StreamWriter(zip.CreateEntry(part.Key).Open()))
                        writer.Write(part.Value);
            }
            return path;
        }
    }

    /// <summary>A workbook open in the Excel stand-in, read through the launcher's bridge as the program reads it.</summary>
    internal sealed class OpenBook : IDisposable
    {
        private readonly Excel.Application _excel = new Excel.Application();
        public readonly ExcelBridgeService Bridge;

        public OpenBook(string path)
        {
            Bridge = new ExcelBridgeService(_excel);
            Bridge.OpenWorkbook(path);
            // Set after OpenWorkbook, to the bare file name: a path ending in \Task.xlsx gives
            // Task.xlsx.
            Bridge.ProjectWorkbookName = System.IO.Path.GetFileName(path);
        }

        public void Dispose() { _excel.Quit(); }
    }
}
