/*
 * Gives read access to the parts of an .xlsx zip as XML documents and resolves the relationship
 * files that link them. Open wraps a file stream in a read-mode ZipArchive, and Load parses and
 * caches parts by path. GetRelationships finds a part's _rels file and resolves each internal
 * target to a package path. WorkbookPartPath, GetSheets and FindSheet build on these to map sheet
 * names to parts. The static helpers match elements and attributes by local name only, so callers
 * need not know the namespaces. Disposing the package releases both the archive and the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Read-only view of an .xlsx package: a zip of XML parts plus
    /// part-relationship files. Parts are loaded lazily and cached.
    /// </summary>
    public sealed class OoxmlPackage : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can close the file after the archive.
        /// </summary>
        private readonly FileStream _stream;
        private readonly ZipArchive _zip;
        /// <summary>
        /// Keyed by part path without a leading slash, ignoring case; it also stores null for parts
        /// known to be absent, so repeated misses skip the zip search.
        /// </summary>
        private readonly Dictionary<string, XDocument> _cache = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);

        private OoxmlPackage(FileStream stream)
        {
            _stream = stream;
            _zip = new ZipArchive(stream, ZipArchiveMode.Read);
        }

        public static OoxmlPackage Open(string path)
        {
            // ReadWrite sharing lets the file be opened while another process holds it open for
            // writing. If the ZipArchive constructor throws, for example on a file that is not a
            // zip, the stream is disposed before rethrowing.
            var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                return new OoxmlPackage(fs);
            }
            catch
            {
                fs.Dispose();
                throw;
            }
        }

        /// <summary>Load a part by zip path ("xl/workbook.xml"). Null if absent.</summary>
        public XDocument Load(string partPath)
        {
            if (string.IsNullOrEmpty(partPath)) return null;
            // Stripping the leading slash makes "/xl/workbook.xml" and "xl/workbook.xml" share one
            // cache entry.
            var key = partPath.TrimStart('/');
            if (_cache.TryGetValue(key, out var cached)) return cached;
            var entry = _zip.GetEntry(key);
            // When the exact lookup fails, a case-insensitive scan runs that also accepts entry
            // names stored with backslashes.
            if (entry == null) entry = _zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), key, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                _cache[key] = null;
                return null;
            }
            XDocument doc;
            using (var s = entry.Open())
            {
                // The whole part is parsed at once; malformed XML throws here and nothing is
                // cached for that key.
                doc = XDocument.Load(s);
            }
            _cache[key] = doc;
            return doc;
        }

        /// <summary>
        /// Matched as a suffix of the relationship Type URI, so the namespace part of the URI is
        /// not checked.
        /// </summary>
        private const string OfficeDocumentRelType = "/officeDocument";

        /// <summary>Path of the workbook part, resolved from the package-root relationships.</summary>
        public string WorkbookPartPath
        {
            get
            {
                // The empty path selects the package-root relationships, which GetRelationships
                // reads from "_rels/.rels".
                foreach (var rel in GetRelationships(""))
                {
                    if (rel.Type != null && rel.Type.EndsWith(OfficeDocumentRelType, StringComparison.OrdinalIgnoreCase)
                        && rel.TargetPath != null) return rel.TargetPath;
                }
                return "xl/workbook.xml"; // conventional fallback
            }
        }

        /// <summary>Workbook sheets as (name, part path). Empty if the workbook part is missing.</summary>
        public List<SheetPart> GetSheets()
        {
            var result = new List<SheetPart>();
            var wbPath = WorkbookPartPath;
            var workbook = Load(wbPath);
            if (workbook == null) return result;
            // Each sheet element is linked to its part through its r:id and the workbook part's
            // relationships.
            var rels = GetRelationships(wbPath).ToDictionary(r => r.Id, r => r, StringComparer.Ordinal);
            var sheets = FirstDescendant(workbook.Root, "sheets");
            if (sheets == null) return result;
            // A sheet whose r:id is missing, unknown or external (TargetPath null) is left out
            // rather than added with a null path.
            foreach (var s in Children(sheets, "sheet"))
            {
                var name = Attr(s, "name");
                var rid = RelId(s);
                if (rid != null && rels.TryGetValue(rid, out var rel) && rel.TargetPath != null)
                {
                    // Chart sheets are flagged by the relationship type suffix so callers such as
                    // HyperlinkXmlReader can skip them.
                    result.Add(new SheetPart { Name = name, PartPath = rel.TargetPath, IsChartSheet = rel.Type != null && rel.Type.EndsWith("/chartsheet", StringComparison.OrdinalIgnoreCase) });
                }
            }
            return result;
        }

        public SheetPart FindSheet(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Matching ignores case and the first sheet in workbook order wins; the sheet list is
            // rebuilt from the workbook on each call.
            return GetSheets().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Relationships of a part, with targets resolved against the part's directory.</summary>
        public List<Relationship> GetRelationships(string sourcePartPath)
        {
            var result = new List<Relationship>();
            var normalized = (sourcePartPath ?? "").TrimStart('/');
            // For "xl/worksheets/sheet1.xml", dir is "xl/worksheets/", fileName is "sheet1.xml"
            // and relsPath is "xl/worksheets/_rels/sheet1.xml.rels"; for the empty path it is
            // "_rels/.rels".
            var dir = normalized.Length == 0 ? "" : GetDirectory(normalized);
            var fileName = normalized.Length == 0 ? "" : normalized.Substring(dir.Length);
            var relsPath = (dir.Length == 0 ? "" : dir) + "_rels/" + fileName + ".rels";
            var doc = Load(relsPath);
            if (doc == null || doc.Root == null) return result;
            foreach (var rel in doc.Root.Elements().Where(e => e.Name.LocalName == "Relationship"))
            {
                var target = Attr(rel, "Target");
                // External targets such as URLs keep only the raw Target, and TargetPath stays
                // null because they are not package parts.
                var external = string.Equals(Attr(rel, "TargetMode"), "External", StringComparison.OrdinalIgnoreCase);
                result.Add(new Relationship
                {
                    Id = Attr(rel, "Id"),
                    Type = Attr(rel, "Type"),
                    TargetPath = external || target == null ? null : ResolvePath(dir, target),
                    Target = target,
                    IsExternal = external
                });
            }
            return result;
        }

        /// <summary>Resolve an r:id on a part to the relationship's target part path.</summary>
        public string ResolveRelationship(string sourcePartPath, string relId)
        {
            if (string.IsNullOrEmpty(relId)) return null;
            foreach (var rel in GetRelationships(sourcePartPath))
            {
                // Ids compare ordinally, so case must match exactly; the first relationship with
                // that id wins.
                if (string.Equals(rel.Id, relId, StringComparison.Ordinal)) return rel.TargetPath;
            }
            return null;
        }

        public void Dispose()
        {
            // The archive is closed before the stream it reads from.
            _zip.Dispose();
            _stream.Dispose();
        }

        // ---------- static XML helpers ----------

        public static string Attr(XElement element, string localName)
        {
            if (element == null) return null;
            foreach (var attribute in element.Attributes())
            {
                if (attribute.Name.LocalName == localName) return attribute.Value;
            }
            return null;
        }

        public static string RelId(XElement element)
        {
            if (element == null) return null;
            foreach (var attribute in element.Attributes())
            {
                // Only an id attribute in a namespace whose URI contains "relationships" counts,
                // so a plain unprefixed id attribute is ignored.
                if (attribute.Name.LocalName == "id" && attribute.Name.NamespaceName.IndexOf("relationships", StringComparison.OrdinalIgnoreCase) >= 0)
                    return attribute.Value;
            }
            return null;
        }

        public static IEnumerable<XElement> Children(XElement element, string localName)
        {
            if (element == null) return Enumerable.Empty<XElement>();
            return element.Elements().Where(e => e.Name.LocalName == localName);
        }

        public static IEnumerable<XElement> Descendants(XElement element, string localName)
        {
            if (element == null) return Enumerable.Empty<XElement>();
            return element.Descendants().Where(e => e.Name.LocalName == localName);
        }

        public static XElement FirstDescendant(XElement element, string localName)
        {
            return Descendants(element, localName).FirstOrDefault();
        }

        /// <summary>
        /// Parses an OOXML boolean value ("1"/"true"/"on" or "0"/"false"/"off").
        /// Null when the value is missing or unrecognized.
        /// </summary>
        public static bool? ParseBool(string value)
        {
            if (value == null) return null;
            var v = value.Trim();
            // Trimmed input is compared; "1" and "0" must match exactly, while the words ignore
            // case.
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) || v.Equals("on", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase) || v.Equals("off", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        private static string GetDirectory(string partPath)
        {
            var i = partPath.LastIndexOf('/');
            // The trailing slash is kept so the result can be used directly as a prefix:
            // "xl/workbook.xml" gives "xl/".
            return i < 0 ? "" : partPath.Substring(0, i + 1);
        }

        private static string ResolvePath(string baseDir, string target)
        {
            var t = target.Replace('\\', '/');
            // Example: base "xl/worksheets/" and target "../drawings/drawing1.xml" give the
            // segments xl, worksheets, .., drawings, drawing1.xml; the ".." pops worksheets, so
            // the result is "xl/drawings/drawing1.xml". A target starting with "/" ignores the
            // base.
            var combined = t.StartsWith("/") ? t.Substring(1) : baseDir + t;
            var parts = new List<string>();
            foreach (var part in combined.Split('/'))
            {
                if (part.Length == 0 || part == ".") continue;
                if (part == "..")
                {
                    // A ".." with nothing left to pop is dropped, so the result never climbs above
                    // the package root.
                    if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                    continue;
                }
                parts.Add(part);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// IsChartSheet is true when the workbook relationship type ends in /chartsheet.
        /// </summary>
        public sealed class SheetPart
        {
            public string Name { get; set; }
            public string PartPath { get; set; }
            public bool IsChartSheet { get; set; }
        }

        /// <summary>
        /// Target is the raw attribute value; TargetPath is the resolved package path and is null
        /// for external targets.
        /// </summary>
        public sealed class Relationship
        {
            public string Id { get; set; }
            public string Type { get; set; }
            public string TargetPath { get; set; }
            public string Target { get; set; }
            public bool IsExternal { get; set; }
        }
    }
}
