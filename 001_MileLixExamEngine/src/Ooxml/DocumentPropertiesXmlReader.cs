/*
 * Builds a WorkbookPropertiesInfo from three package parts. The workbook part supplies the
 * filterPrivacy flag, the core-properties part supplies title, creator and similar fields, and the
 * extended-properties part supplies company and manager. The workbook part is required and its
 * absence throws InvalidDataException; missing property parts just leave their fields at default
 * values. Property part locations come from relationships looked up by type suffix, with the usual
 * docProps paths as fallback.
 */
namespace MileLix.ExamEngine.Ooxml
{
    using System.Linq;
    using System.Xml.Linq;
    using MileLix.Contracts.DTOs;

    /// <summary>
    /// Reads workbook properties from <c>docProps/core.xml</c> (OPC core properties),
    /// <c>docProps/app.xml</c> (extended properties) and the <c>filterPrivacy</c> flag
    /// on the <c>workbookPr</c> element of <c>xl/workbook.xml</c>.
    /// </summary>
    public static class DocumentPropertiesXmlReader
    {
        /// <summary>
        /// Suffixes of the relationship type URIs that PartPath searches for, compared ignoring
        /// case.
        /// </summary>
        private const string CoreRelType = "/metadata/core-properties";
        private const string AppRelType = "/extended-properties";

        public static WorkbookPropertiesInfo Read(string packagePath)
        {
            using (OoxmlPackage pkg = OoxmlPackage.Open(packagePath))
            {
                WorkbookPropertiesInfo info = new WorkbookPropertiesInfo();

                XDocument workbook = pkg.Load(pkg.WorkbookPartPath);
                if (workbook == null || workbook.Root == null)
                {
                    throw new System.IO.InvalidDataException("The workbook part (xl/workbook.xml) is missing.");
                }
                XElement wbPr = OoxmlPackage.Children(workbook.Root, "workbookPr").FirstOrDefault();
                // FilterPrivacy is true only when the attribute parses to true; a missing or
                // unparseable attribute leaves it false.
                info.FilterPrivacy = OoxmlPackage.ParseBool(OoxmlPackage.Attr(wbPr, "filterPrivacy")) == true;

                XDocument core = pkg.Load(PartPath(pkg, CoreRelType, "docProps/core.xml"));
                if (core != null && core.Root != null)
                {
                    // Set whenever the core part loads, even if every field read below comes back
                    // null.
                    info.HasCoreProperties = true;
                    info.Title = Child(core.Root, "title");
                    info.Subject = Child(core.Root, "subject");
                    info.Creator = Child(core.Root, "creator");
                    info.Keywords = Child(core.Root, "keywords");
                    info.Description = Child(core.Root, "description");
                    info.Category = Child(core.Root, "category");
                    info.ContentStatus = Child(core.Root, "contentStatus");
                    info.LastModifiedBy = Child(core.Root, "lastModifiedBy");
                }

                XDocument app = pkg.Load(PartPath(pkg, AppRelType, "docProps/app.xml"));
                if (app != null && app.Root != null)
                {
                    info.Company = Child(app.Root, "Company");
                    info.Manager = Child(app.Root, "Manager");
                }

                return info;
            }
        }

        private static string PartPath(OoxmlPackage pkg, string relTypeSuffix, string fallback)
        {
            // The first relationship of the empty-path source whose type ends with the suffix
            // supplies the part path; if none matches, the conventional fallback path is used.
            var rel = pkg.GetRelationships(string.Empty).FirstOrDefault(
                r => r.TargetPath != null && r.Type != null && r.Type.EndsWith(relTypeSuffix, System.StringComparison.OrdinalIgnoreCase));
            return rel == null ? fallback : rel.TargetPath;
        }

        private static string Child(XElement root, string localName)
        {
            XElement e = OoxmlPackage.Children(root, localName).FirstOrDefault();
            if (e == null)
            {
                return null;
            }
            string value = e.Value;
            // Empty elements are reported as null, so callers cannot tell an empty value from a
            // missing element.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
