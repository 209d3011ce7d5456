// A plain stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): the enums the
// launcher names statically, with the values Excel itself uses.
namespace Microsoft.Office.Interop.Excel
{
    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }

    public enum XlLayoutFormType { xlTabular = 0, xlOutline = 1 }

    public enum XlAxisType { xlCategory = 1 }

    public enum XlPattern { xlPatternNone = -4142, xlPatternLinearGradient = 4000, xlPatternRectangularGradient = 4001 }

    public enum XlThemeColor { xlThemeColorDark1 = 1, xlThemeColorLight1 = 2, xlThemeColorDark2 = 3, xlThemeColorLight2 = 4 }

    public enum XlFileFormat { xlOpenXMLWorkbook = 51, xlOpenXMLWorkbookMacroEnabled = 52, xlExcel8 = 56 }
}
