/*
 * Opens the package at the given path, finds the named sheet and follows its drawing relationships
 * to every graphic frame that points at a chart part, producing one ChartDetailInfo per such
 * frame. Frame-level details (name, alt text, decorative flag) come from the drawing's cNvPr
 * element. For a classic chart, ReadChart then parses the chart part and ReadStyleId reads its
 * related style part, while a chartEx part keeps only the frame-level details. ReadChart fills in
 * title, legend, data table, plot groups with their series and data labels, and axes, and it
 * relies on Bool, where a flag element with no val reads as on. The package is disposed before
 * Read returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using MileLix.Contracts.DTOs;

namespace MileLix.ExamEngine.Ooxml
{
/// <summary>
/// Reads chart details (title, legend, data labels, axes, alt text) directly from the
/// chart parts that the sheet's drawings point to in the package.
/// </summary>
public static class ChartDetailXmlReader
{
    /// <summary>
    /// Returns an empty list when the sheet is not found, and a frame whose chart relationship
    /// cannot be resolved is skipped instead of ending the whole read.
    /// </summary>
    public static List<ChartDetailInfo> Read(string packagePath, string worksheet)
    {
        var result = new List<ChartDetailInfo>();
        using (OoxmlPackage pkg = OoxmlPackage.Open(packagePath))
        {
            OoxmlPackage.SheetPart wanted = pkg.FindSheet(worksheet);
            if (wanted == null)
            {
                return result;
            }
            // Only relationships whose type ends in "/drawing" are followed; the sheet's other
            // relationships are ignored.
            foreach (OoxmlPackage.Relationship rel in pkg.GetRelationships(wanted.PartPath))
            {
                if (rel.TargetPath == null || rel.Type == null ||
                    !rel.Type.EndsWith("/drawing", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                XDocument drawing = pkg.Load(rel.TargetPath);
                if (drawing == null || drawing.Root == null)
                {
                    continue;
                }
                // If a relationships part repeats an id, the first occurrence is kept, so
                // ToDictionary does not throw on the duplicate key.
                Dictionary<string, OoxmlPackage.Relationship> drawRels =
                    pkg.GetRelationships(rel.TargetPath)
                        .Where(r => r.Id != null)
                        .GroupBy(r => r.Id, StringComparer.Ordinal)
                        .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                foreach (XElement frame in OoxmlPackage.Descendants(drawing.Root, "graphicFrame"))
                {
                    // The first "chart" descendant that carries a relationship id is used, and
                    // that id must resolve in drawRels to a relationship with a target path, or
                    // the frame is skipped.
                    XElement chartNode = OoxmlPackage.Descendants(frame, "chart").FirstOrDefault(e => OoxmlPackage.RelId(e) != null);
                    OoxmlPackage.Relationship chartRel;
                    if (chartNode == null || !drawRels.TryGetValue(OoxmlPackage.RelId(chartNode), out chartRel) || chartRel.TargetPath == null)
                    {
                        continue;
                    }
                    XElement cNvPr = OoxmlPackage.FirstDescendant(frame, "cNvPr");
                    // A chart sheet gives the chart the sheet's name, and any other frame uses its
                    // cNvPr name. Empty alt text or alt title becomes null, so blank and missing
                    // read the same.
                    var info = new ChartDetailInfo
                    {
                        ChartName = wanted.IsChartSheet ? wanted.Name : OoxmlPackage.Attr(cNvPr, "name"),
                        IsChartSheet = wanted.IsChartSheet,
                        AltText = Empty(OoxmlPackage.Attr(cNvPr, "descr")),
                        AltTitle = Empty(OoxmlPackage.Attr(cNvPr, "title")),
                        Decorative = OoxmlPackage.Descendants(cNvPr, "decorative").Any(e => OoxmlPackage.ParseBool(OoxmlPackage.Attr(e, "val")) == true),
                        IsChartEx = chartRel.Type != null && chartRel.Type.EndsWith("/chartEx", StringComparison.OrdinalIgnoreCase),
                    };
                    // A chartEx part is not parsed, so its title, legend, series, axes and StyleId
                    // stay at the ChartDetailInfo defaults.
                    if (!info.IsChartEx)
                    {
                        XDocument chart = pkg.Load(chartRel.TargetPath);
                        if (chart != null && chart.Root != null)
                        {
                            ReadChart(chart.Root, info);
                        }
                        // StyleId comes from a separate related part, so it is read even when the
                        // chart XML itself failed to load.
                        info.StyleId = ReadStyleId(pkg, chartRel.TargetPath);
                    }
                    result.Add(info);
                }
            }
        }
        return result;
    }

    /// <summary>The chart's own style part, where the preset id lives.</summary>
    private static int? ReadStyleId(OoxmlPackage pkg, string chartPartPath)
    {
        // Returns the id of the first chartStyle part whose root id attribute parses as an
        // integer. A non-numeric id moves on to the next chartStyle relationship, and if none
        // qualifies the result is null.
        foreach (OoxmlPackage.Relationship rel in pkg.GetRelationships(chartPartPath))
        {
            if (rel.TargetPath == null || rel.Type == null ||
                !rel.Type.EndsWith("/chartStyle", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            XDocument xml = pkg.Load(rel.TargetPath);
            string raw = xml?.Root == null ? null : OoxmlPackage.Attr(xml.Root, "id");
            int id;
            if (raw != null && Int32.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                return id;
            }
        }
        return null;
    }

    private static void ReadChart(XElement chartSpace, ChartDetailInfo info)
    {
        XElement chart = OoxmlPackage.Children(chartSpace, "chart").FirstOrDefault();
        if (chart == null)
        {
            return;
        }
        XElement title = OoxmlPackage.Children(chart, "title").FirstOrDefault();
        // The title counts as present only when autoTitleDeleted is not on, but TitleText is read
        // either way, so a deleted title can still report its text.
        bool autoDeleted = Bool(OoxmlPackage.Children(chart, "autoTitleDeleted").FirstOrDefault()) == true;
        info.HasTitle = title != null && !autoDeleted;
        info.TitleText = TitleText(title);

        XElement legend = OoxmlPackage.Children(chart, "legend").FirstOrDefault();
        if (legend != null)
        {
            info.HasLegend = true;
            // A legend without legendPos is treated as "r", which maps to "right".
            string pos = OoxmlPackage.Attr(OoxmlPackage.Children(legend, "legendPos").FirstOrDefault(), "val") ?? "r";
            info.LegendPosition = LegendPosition(pos);
        }
        XElement plotArea = OoxmlPackage.Children(chart, "plotArea").FirstOrDefault();
        if (plotArea == null)
        {
            return;
        }
        if (OoxmlPackage.Children(plotArea, "dTable").FirstOrDefault() is XElement table)
        {
            info.HasDataTable = true;
            // showKeys absent or off both give false, because the result is compared with true.
            info.DataTableShowsLegendKeys = Bool(OoxmlPackage.Children(table, "showKeys").FirstOrDefault()) == true;
        }
        var primaryAxisIds = new HashSet<string>(StringComparer.Ordinal);
        // Only the first plot group's axId values mark axes as primary, so an axis referenced only
        // by a later group gets Primary = false.
        bool first = true;
        // Every plot group (barChart, lineChart ...) holds its own series and its own
        // group-level dLbls default, which a series without its own dLbls takes.
        foreach (XElement group in plotArea.Elements().Where(e => e.Name.LocalName.EndsWith("Chart", StringComparison.Ordinal)))
        {
            info.PlotTypes.Add(group.Name.LocalName);
            if (first)
            {
                foreach (XElement axId in OoxmlPackage.Children(group, "axId"))
                {
                    string value = OoxmlPackage.Attr(axId, "val");
                    if (value != null)
                    {
                        primaryAxisIds.Add(value);
                    }
                }
                first = false;
            }
            XElement groupLabels = OoxmlPackage.Children(group, "dLbls").FirstOrDefault();
            string defaultPosition = DefaultLabelPosition(group);
            foreach (XElement ser in OoxmlPackage.Children(group, "ser"))
            {
                // A series' own dLbls replaces the group default as a whole and the flags are not
                // merged. A series dLbls holding only showVal therefore drops the group's other
                // flags.
                ChartDataLabelInfo labels = ReadLabels(OoxmlPackage.Children(ser, "dLbls").FirstOrDefault() ?? groupLabels);
                // DefaultPosition depends only on the plot group type and is set even when every
                // label flag is off.
                labels.DefaultPosition = defaultPosition;
                info.Series.Add(new ChartSeriesDetailInfo { Name = SeriesName(ser), DataLabels = labels });
            }
        }
        // This is a second pass over plotArea's children, and anything that is not one of the four
        // axis kinds is skipped by the continue in the switch.
        foreach (XElement axis in plotArea.Elements())
        {
            string kind;
            switch (axis.Name.LocalName)
            {
                case "catAx": kind = "category"; break;
                case "valAx": kind = "value"; break;
                case "dateAx": kind = "date"; break;
                case "serAx": kind = "series"; break;
                default: continue;
            }
            XElement axisTitle = OoxmlPackage.Children(axis, "title").FirstOrDefault();
            string id = OoxmlPackage.Attr(OoxmlPackage.Children(axis, "axId").FirstOrDefault(), "val");
            info.Axes.Add(new ChartAxisDetailInfo
            {
                Kind = kind,
                Primary = id != null && primaryAxisIds.Contains(id),
                Position = OoxmlPackage.Attr(OoxmlPackage.Children(axis, "axPos").FirstOrDefault(), "val"),
                Deleted = Bool(OoxmlPackage.Children(axis, "delete").FirstOrDefault()) == true,
                MajorGridlines = OoxmlPackage.Children(axis, "majorGridlines").Any(),
                MinorGridlines = OoxmlPackage.Children(axis, "minorGridlines").Any(),
                HasTitle = axisTitle != null,
                TitleText = TitleText(axisTitle),
            });
        }
    }

    /// <summary>
    /// A missing or deleted dLbls yields a fresh ChartDataLabelInfo with every Show flag false and
    /// Position null, the same as having no labels.
    /// </summary>
    private static ChartDataLabelInfo ReadLabels(XElement dLbls)
    {
        var info = new ChartDataLabelInfo();
        if (dLbls == null)
        {
            return info;
        }
        // A deleted label set reads as all labels off.
        if (Bool(OoxmlPackage.Children(dLbls, "delete").FirstOrDefault()) == true)
        {
            return info;
        }
        info.ShowValue = Bool(OoxmlPackage.Children(dLbls, "showVal").FirstOrDefault()) == true;
        info.ShowCategoryName = Bool(OoxmlPackage.Children(dLbls, "showCatName").FirstOrDefault()) == true;
        info.ShowSeriesName = Bool(OoxmlPackage.Children(dLbls, "showSerName").FirstOrDefault()) == true;
        info.ShowPercent = Bool(OoxmlPackage.Children(dLbls, "showPercent").FirstOrDefault()) == true;
        info.ShowLegendKey = Bool(OoxmlPackage.Children(dLbls, "showLegendKey").FirstOrDefault()) == true;
        // Position holds the raw dLblPos value, or null when there is none; DefaultPosition is
        // what applies in that case.
        info.Position = OoxmlPackage.Attr(OoxmlPackage.Children(dLbls, "dLblPos").FirstOrDefault(), "val");
        return info;
    }

    /// <summary>
    /// Returns the position a label takes when it has no dLblPos of its own. A bar group with no
    /// grouping counts as "clustered" and gives "outEnd"; "stacked" or "percentStacked" gives
    /// "ctr"; any other grouping, such as "standard", gives null. Line and scatter give "r", pie
    /// gives "bestFit", and every other type gives null.
    /// </summary>
    internal static string DefaultLabelPosition(XElement group)
    {
        switch (group?.Name.LocalName)
        {
            case "barChart":
                string grouping = (OoxmlPackage.Attr(OoxmlPackage.Children(group, "grouping").FirstOrDefault(), "val") ?? "clustered").Trim();
                return grouping == "clustered" ? "outEnd" :
                    (grouping == "stacked" || grouping == "percentStacked") ? "ctr" : null;
            case "lineChart":
            case "scatterChart":
                return "r";
            case "pieChart":
                return "bestFit";
            default:
                return null;
        }
    }

    /// <summary>
    /// An absent element gives null. A present element without val gives true, so &lt;showVal/&gt;
    /// means on, and otherwise the result is ParseBool of val. Callers test "== true", so null
    /// counts as off.
    /// </summary>
    private static bool? Bool(XElement e)
    {
        if (e == null)
        {
            return null;
        }
        string raw = OoxmlPackage.Attr(e, "val");
        return raw == null ? true : OoxmlPackage.ParseBool(raw);
    }

    /// <summary>
    /// With rich text, each paragraph's run texts are concatenated, empty paragraphs are dropped
    /// and the rest are joined by spaces, so paragraphs "Sales" and "Q1" give "Sales Q1". Rich text
    /// that yields nothing returns null without falling back to a cached v value.
    /// </summary>
    private static string TitleText(XElement title)
    {
        if (title == null)
        {
            return null;
        }
        XElement tx = OoxmlPackage.Children(title, "tx").FirstOrDefault();
        if (tx == null)
        {
            return null;
        }
        XElement rich = OoxmlPackage.Children(tx, "rich").FirstOrDefault();
        if (rich != null)
        {
            IEnumerable<string> paragraphs = OoxmlPackage.Children(rich, "p")
                .Select(p => String.Concat(OoxmlPackage.Descendants(p, "t").Select(t => t.Value)))
                .Where(s => s.Length > 0);
            string joined = String.Join(" ", paragraphs);
            return joined.Length == 0 ? null : joined;
        }
        XElement cached = OoxmlPackage.Descendants(tx, "v").FirstOrDefault();
        return cached == null ? null : cached.Value;
    }

    private static string SeriesName(XElement ser)
    {
        XElement tx = OoxmlPackage.Children(ser, "tx").FirstOrDefault();
        // The first c:v under c:tx is read: a literal name or a c:strRef's cached value. A
        // reference with no cache gives null.
        XElement v = tx == null ? null : OoxmlPackage.Descendants(tx, "v").FirstOrDefault();
        return v == null ? null : v.Value;
    }

    /// <summary>
    /// Any code that is not listed, "r" included, maps to "right".
    /// </summary>
    private static string LegendPosition(string code)
    {
        switch ((code ?? "r").Trim())
        {
            case "l": return "left";
            case "t": return "top";
            case "b": return "bottom";
            case "tr": return "topRight";
            default: return "right";
        }
    }

    private static string Empty(string s)
    {
        return String.IsNullOrEmpty(s) ? null : s;
    }
}
}
