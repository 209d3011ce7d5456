using System;
using System.Linq;
using System.Xml.Linq;
using MileLix.Contracts.DTOs;

namespace MileLix.ExamEngine.Ooxml
{
    /// <summary>
    /// Reads the Quick Access Toolbar customization that Excel persists inside the
    /// user's .xlsx as a <c>customUI</c> part related from the package level with a
    /// <c>.../ui/userCustomization</c> relationship.
    ///
    /// Every visible control under a <c>documentControls</c> element is collected,
    /// separators excluded.
    /// </summary>
    public static class QuickAccessToolbarXmlReader
    {
        private const string UserCustomizationRelType = "/ui/userCustomization";

        public static QuickAccessToolbarInfo Read(string packagePath)
        {
            var info = new QuickAccessToolbarInfo();

            using (var pkg = OoxmlPackage.Open(packagePath))
            {
                // userCustomization relationships hang off the package, not off parts.
                foreach (var rel in pkg.GetRelationships(string.Empty))
                {
                    if (rel.TargetPath == null || rel.Type == null ||
                        !rel.Type.EndsWith(UserCustomizationRelType, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var doc = pkg.Load(rel.TargetPath);
                    if (doc == null || doc.Root == null)
                    {
                        // A dangling customization relationship is skipped here, whereas the pivot
                        // reader throws in the same situation.
                        continue;
                    }

                    // Prefix-agnostic: documentControls -> control.
                    foreach (var qat in OoxmlPackage.Descendants(doc.Root, "documentControls"))
                    {
                        // Set even when the list turns out empty, so an emptied toolbar can be
                        // told apart from no customization at all.
                        info.HasDocumentCustomization = true;
                        foreach (var control in qat.Elements())
                        {
                            if (control.Name.LocalName == "separator")
                            {
                                continue;
                            }

                            // visible defaults to true when omitted.
                            var visible = OoxmlPackage.ParseBool(OoxmlPackage.Attr(control, "visible"));
                            // Only an explicit false hides a control; absent or unparsable values
                            // count as visible.
                            if (visible == false)
                            {
                                continue;
                            }

                            // idMso is tried first, then idQ, then id; only the first non-null
                            // attribute is used.
                            var controlId = OoxmlPackage.Attr(control, "idMso")
                                            ?? OoxmlPackage.Attr(control, "idQ")
                                            ?? OoxmlPackage.Attr(control, "id");
                            if (!string.IsNullOrWhiteSpace(controlId))
                            {
                                // Strip a namespace prefix such as "mso:" to get the bare name.
                                var colon = controlId.IndexOf(':');
                                info.Controls.Add((colon >= 0 ? controlId.Substring(colon + 1) : controlId).Trim());
                            }
                        }
                    }
                }
            }

            // Duplicates are removed case-insensitively after all parts are read, keeping the
            // first occurrence in order.
            info.Controls = info.Controls.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return info;
        }
    }
}
