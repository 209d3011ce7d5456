namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Opens a workbook without any of the questions Excel can ask on opening it.
    /// </summary>
    internal static class WorkbookOpener
    {
        /// <summary>
        /// Opens the file and returns the workbook, which the caller releases. External links are
        /// neither updated nor asked about (UpdateLinks 0), a read-only recommendation is ignored,
        /// a file in use is not offered for notification, and the file is kept off the recent list.
        /// </summary>
        public static dynamic OpenWithoutPrompts(dynamic workbooks, string path, bool readOnly)
        {
            return workbooks.Open(path, UpdateLinks: 0, ReadOnly: readOnly,
                IgnoreReadOnlyRecommended: true, Notify: false, AddToMru: false);
        }
    }
}
