using System.Linq;
using System.Xml.Linq;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Reads workbook-wide settings from the workbook part (<c>xl/workbook.xml</c>) of a saved
    /// package.
    /// </summary>
    public static class WorkbookXmlReader
    {
        /// <summary>
        /// The <c>readOnlyRecommended</c> flag of <c>fileSharing</c> (Always Open Read-Only). False
        /// when the element or the attribute is absent; null when the package has no workbook part.
        /// </summary>
        public static bool? ReadReadOnlyRecommended(string packagePath)
        {
            using (OoxmlPackage pkg = OoxmlPackage.Open(packagePath))
            {
                XDocument workbook = pkg.Load(pkg.WorkbookPartPath);
                if (workbook == null || workbook.Root == null)
                {
                    return null;
                }
                XElement fileSharing = OoxmlPackage.Children(workbook.Root, "fileSharing").FirstOrDefault();
                return OoxmlPackage.ParseBool(OoxmlPackage.Attr(fileSharing, "readOnlyRecommended")) == true;
            }
        }
    }
}
