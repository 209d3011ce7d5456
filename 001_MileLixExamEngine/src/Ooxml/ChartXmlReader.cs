/*
 * Collects error-bar settings for every chart on a worksheet by walking from the sheet part to its
 * drawing parts, and from each drawing's graphic frames to the chart parts they reference.
 * ReadErrorBars follows relationships whose type ends in /drawing. It resolves each frame's chart
 * relationship id against the drawing part and passes each loaded chart to ReadChartErrorBars,
 * which appends to the shared result list. A missing sheet gives an empty list, and unresolvable
 * or unloadable parts are skipped without stopping the read.
 */
namespace MileLix.ExamEngine.Ooxml
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;
    using MileLix.Contracts.DTOs;

    /// <summary>
    /// Reads OOXML chart parts (<c>xl/charts/chartN.xml</c>) reached through a sheet's drawings.
    ///
    /// Reads, per chart, the error-bar settings (x and y) of each data series — direction,
    /// bar type and value type — together with the series name.
    /// </summary>
    public static class ChartXmlReader
    {
        public static List<ErrorBarInfo> ReadErrorBars(string packagePath, string worksheet)
        {
            List<ErrorBarInfo> result = new List<ErrorBarInfo>();
            // The package is disposed when this block ends, so every part is loaded and its values
            // copied into ErrorBarInfo objects before returning.
            using (OoxmlPackage pkg = OoxmlPackage.Open(packagePath))
            {
                OoxmlPackage.SheetPart sheet = pkg.FindSheet(worksheet);
                if (sheet == null)
                {
                    return result;
                }

                foreach (OoxmlPackage.Relationship drawingRel in pkg.GetRelationships(sheet.PartPath))
                {
                    // Only drawing relationships lead to charts; a relationship without a target
                    // path or type is skipped, and the suffix test ignores case.
                    if (drawingRel.TargetPath == null || drawingRel.Type == null
                        || !drawingRel.Type.EndsWith("/drawing", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    XDocument drawing = pkg.Load(drawingRel.TargetPath);
                    if (drawing == null)
                    {
                        continue;
                    }

                    foreach (XElement frame in OoxmlPackage.Descendants(drawing.Root, "graphicFrame"))
                    {
                        XElement cNvPr = OoxmlPackage.FirstDescendant(frame, "cNvPr");
                        // On a chart sheet the chart takes the sheet's name; on an ordinary
                        // worksheet it takes the name attribute of the frame's cNvPr element.
                        string chartName = sheet.IsChartSheet ? sheet.Name : OoxmlPackage.Attr(cNvPr, "name");
                        XElement chartRef = OoxmlPackage.Descendants(frame, "chart").FirstOrDefault(
                            e => OoxmlPackage.RelId(e) != null);
                        // The chart relationship id is resolved relative to the drawing part
                        // rather than the sheet, since the chart element sits in the drawing; a
                        // null path skips the frame.
                        string chartPath = pkg.ResolveRelationship(drawingRel.TargetPath, OoxmlPackage.RelId(chartRef));
                        if (chartPath == null)
                        {
                            continue;
                        }
                        XDocument chart = pkg.Load(chartPath);
                        if (chart != null)
                        {
                            ReadChartErrorBars(chart, chartName, result);
                        }
                    }
                }
                return result;
            }
        }

        private static void ReadChartErrorBars(XDocument chart, string chartName, List<ErrorBarInfo> result)
        {
            // Counts ser elements in document order starting at 1; it is used only when a series
            // has no parseable order value.
            int seriesIndex = 0;
            foreach (XElement ser in OoxmlPackage.Descendants(chart.Root, "ser"))
            {
                seriesIndex++;
                int order;
                // Example: order val="0" gives index 1, while a missing or non-numeric order on
                // the third series gives 3.
                int index = int.TryParse(
                    OoxmlPackage.Attr(OoxmlPackage.Children(ser, "order").FirstOrDefault(), "val"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out order)
                    ? order + 1 : seriesIndex;

                // A series can carry separate errBars for each direction, so each one becomes its
                // own entry sharing the series index and name; a series without errBars adds
                // nothing.
                foreach (XElement errBars in OoxmlPackage.Children(ser, "errBars"))
                {
                    result.Add(new ErrorBarInfo
                    {
                        ChartName = chartName,
                        SeriesIndex = index,
                        SeriesName = ReadSeriesName(ser),
                        Direction = OoxmlPackage.Attr(OoxmlPackage.Children(errBars, "errDir").FirstOrDefault(), "val"),
                        BarType = OoxmlPackage.Attr(OoxmlPackage.Children(errBars, "errBarType").FirstOrDefault(), "val"),
                        ValueType = OoxmlPackage.Attr(OoxmlPackage.Children(errBars, "errValType").FirstOrDefault(), "val")
                    });
                }
            }
        }

        /// <summary>
        /// The series name is <c>c:tx → c:v</c>, either a literal value or a reference to a worksheet cell (<c>c:strRef</c>).
        /// </summary>
        private static string ReadSeriesName(XElement ser)
        {
            // Looking for v at any depth under tx, rather than at a fixed path, lets one lookup
            // serve both the literal and the reference layout; no tx or no v gives null.
            XElement tx = OoxmlPackage.Children(ser, "tx").FirstOrDefault();
            if (tx == null)
            {
                return null;
            }
            XElement v = OoxmlPackage.FirstDescendant(tx, "v");
            return v == null ? null : v.Value;
        }
    }
}
