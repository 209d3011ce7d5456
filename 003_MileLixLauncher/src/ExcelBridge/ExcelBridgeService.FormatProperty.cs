/*
 * Reads one named format property of an Excel range through late-bound COM calls and returns it as
 * a string. ReadFormatProperty switches on the exact, case-sensitive name. Plain range properties
 * go to Mixed with a converter for a single value. Merge area, font, fill, style, border and
 * normal-style reads go to other helpers of this partial class. Only the normal-style cases use
 * the workbook argument.
 */
using System;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge;

public partial class ExcelBridgeService : IExcelBridge
{
    /// <summary>
    /// Any name not listed, including a null string, falls to the default case and returns null.
    /// </summary>
    private string ReadFormatProperty(dynamic wb, dynamic rng, string property)
    {
        switch (property)
        {
            case "horizontalAlignment":
                // The cast to object keeps the call to Mixed statically bound, because C# rejects
                // a lambda as an argument to a dynamically bound call.
                return Mixed((object)rng.HorizontalAlignment, v => MapHorizontalAlignment(Convert.ToInt32(v)));
            case "verticalAlignment":
                return Mixed((object)rng.VerticalAlignment, v => MapVerticalAlignment(Convert.ToInt32(v)));
            case "orientation":
                return Mixed((object)rng.Orientation, v => MapOrientation(Convert.ToInt32(v)));
            case "indentLevel":
                // Invariant culture makes the text the same under any host locale.
                return Mixed((object)rng.IndentLevel, v => Convert.ToInt32(v).ToString(System.Globalization.CultureInfo.InvariantCulture));
            case "wrapText":
                // Booleans come back as lowercase "true" or "false" rather than Boolean.ToString's
                // "True" or "False".
                return Mixed((object)rng.WrapText, v => Convert.ToBoolean(v) ? "true" : "false");
            case "shrinkToFit":
                return Mixed((object)rng.ShrinkToFit, v => Convert.ToBoolean(v) ? "true" : "false");
            case "mergeCells":
                return Mixed((object)rng.MergeCells, v => Convert.ToBoolean(v) ? "true" : "false");
            case "numberFormat":
                return Mixed((object)rng.NumberFormat, v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
            case "mergeArea":
                return ReadMergeArea(rng);
            case "fontName":
            case "fontSize":
            case "underline":
            case "fontColor":
            case "bold":
            case "italic":
            case "strikethrough":
                // All seven font names share one helper, which gets the property name to choose
                // what to read.
                return ReadFontProperty(rng, property);
            case "fillColor":
                return ReadFill(rng);
            case "cellStyle":
                return ReadStyleName(rng);
            case "borderTop":
                // Each border case passes its own fixed index to ReadBorder.
                return ReadBorder(rng, 8);
            case "borderBottom":
                return ReadBorder(rng, 9);
            case "borderLeft":
                return ReadBorder(rng, 7);
            case "borderRight":
                return ReadBorder(rng, 10);
            case "borderInsideVertical":
                return ReadBorder(rng, 11);
            case "borderInsideHorizontal":
                return ReadBorder(rng, 12);
            case "normalStyleFontName":
            case "normalStyleFontSize":
            case "normalStyleFontColor":
                // These read from the workbook's styles rather than from the range.
                return ReadNormalStyleFont(wb, property);
            default:
                return null;
        }
    }
}
