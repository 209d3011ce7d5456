using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using MileLix.Contracts.Interfaces;

namespace MileLix.Tests.Engine
{
    /// <summary>A temporary folder, deleted when disposed.</summary>
    internal sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "milelix-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        public string File(string relative, string text = null)
        {
            var full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            if (text != null) System.IO.File.WriteAllText(full, text);
            return full;
        }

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
            parts["xl/workbook.xml"] = $"<workbook {Ns}><sheets>{sheetList}</sheets>{workbookInner}</workbook>";
            parts["xl/_rels/workbook.xml.rels"] = Rels(Enumerable.Range(1, sheets.Length)
                .Select(i => ("rId" + i, "worksheet", $"worksheets/sheet{i}.xml")).ToArray());
            return parts;
        }

        public static string Part(string root, string inner, string attributes = "") => $"<{root} {Ns} {attributes}>{inner}</{root}>";

        public static string Rels(params (string Id, string Type, string Target)[] rels)
        {
            return "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                   + string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{r.Type}\" Target=\"{r.Target}\"/>"))
                   + "</Relationships>";
        }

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

    /// <summary>Test double for IExcelBridge: answers the members it is given by name; any other call fails.</summary>
    internal sealed class FakeBridge : RealProxy
    {
        private readonly Dictionary<string, Func<object[], object>> _answers;

        private FakeBridge(Dictionary<string, Func<object[], object>> answers) : base(typeof(IExcelBridge)) { _answers = answers; }

        public static IExcelBridge Of(params (string Member, Func<object[], object> Answer)[] answers)
        {
            return (IExcelBridge)new FakeBridge(answers.ToDictionary(a => a.Member, a => a.Answer)).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            return _answers.TryGetValue(call.MethodName, out var answer)
                ? new ReturnMessage(answer(call.Args), null, 0, call.LogicalCallContext, call)
                : new ReturnMessage(new NotSupportedException(call.MethodName), call);
        }
    }
}
