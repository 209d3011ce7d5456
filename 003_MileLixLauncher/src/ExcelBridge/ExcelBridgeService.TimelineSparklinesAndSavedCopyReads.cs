/*
 * Reads details of the open workbook in two ways. Timeline data comes from the live Excel object
 * model through late-bound COM calls, and each object obtained is released in a finally block.
 * Every other query goes through ReadFromSavedCopy, which saves a temporary copy, passes its path
 * to one XML reader and then releases the copy. GetSparklineInfo builds on GetSparklines by
 * picking the sparkline whose location covers a given cell. Failures on either path come back as
 * null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MileLix.Contracts.Interfaces;
using MileLix.Contracts.DTOs;
using MileLix.ExamEngine.Ooxml;
using MileLix.Contracts.Enums;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        /// <summary>
        /// Returns details for the first timeline cache whose source name matches sourceField,
        /// ignoring case. A failure in any one detail only leaves that field null.
        /// </summary>
        public TimelineSlicerInfo GetTimelineSlicerInfo(string sourceField)
        {
            dynamic workbook = null;
            dynamic sc       = null;
            try
            {
                workbook = App.ActiveWorkbook;
                sc       = workbook.SlicerCaches;

                // Recorrido 1-indexado
                for (int i = 1; i <= (int)sc.Count; i++)
                {
                    dynamic cache = null;
                    try
                    {
                        // The collection is 1-indexed, so the loop runs from 1 to Count inclusive.
                        cache = sc[i];
                        // Keeps only caches of type 2, which the code treats as timelines. The
                        // continue still reaches the finally below, so skipped caches are released
                        // too.
                        if ((int)cache.SlicerCacheType != 2) continue;

                        string src = (string)cache.SourceName;
                        if (!string.Equals(src, sourceField, StringComparison.OrdinalIgnoreCase)) continue;

                        // ─── Nivel de tiempo ───────────────────────────────────
                        string level = null;
                        dynamic ts = null;
                        try
                        {
                            ts = cache.TimelineState;
                            if (ts != null)
                            {
                                int lvl = (int)ts.Level;
                                // Levels 0 to 3 map to names. Any other value is kept as its
                                // digits, so 7 becomes "7".
                                switch (lvl)
                                {
                                    case 0: level = "Years";    break;
                                    case 1: level = "Quarters"; break;
                                    case 2: level = "Months";   break;
                                    case 3: level = "Days";     break;
                                    default: level = lvl.ToString(); break;
                                }
                            }
                        }
                        catch { /* cache.TimelineState no disponible — dejar level null */ }
                        finally { ComCleanup.Release(ts); }

                        // ─── PivotTable vinculado ──────────────────────────────
                        // API: SlicerCache.PivotTables[1].Name
                        string linkedPt = null;
                        dynamic pTables = null, pTable = null;
                        try
                        {
                            pTables = cache.PivotTables;
                            // Only the first linked pivot table is reported. Any failure here
                            // leaves linkedPt null without affecting the other fields.
                            pTable  = pTables[1];
                            linkedPt = (string)pTable.Name;
                        }
                        catch { }
                        finally { ComCleanup.Release(pTable); ComCleanup.Release(pTables); }

                        // ─── Nombre visual de la timeline ──────────────────────
                        string name       = null;
                        dynamic slicers   = null;
                        dynamic firstSlicer = null;
                        try
                        {
                            slicers = cache.Slicers;
                            // The count check keeps an empty collection from being indexed. When
                            // there is no slicer, name stays null and Name falls back to the
                            // source name below.
                            if ((int)slicers.Count > 0)
                            {
                                firstSlicer = slicers[1];
                                name = (string)firstSlicer.Caption;  // Timeline usa .Caption
                            }
                        }
                        catch { }
                        finally { ComCleanup.Release(firstSlicer); ComCleanup.Release(slicers); }

                        // Returning here still runs the inner finally for cache and the outer
                        // finally for sc and workbook.
                        return new TimelineSlicerInfo
                        {
                            Name            = name ?? src,
                            SourceField     = src,
                            TimeLevel       = level,
                            LinkedPivotTable = linkedPt
                        };
                    }
                    finally
                    {
                        ComCleanup.Release(cache);
                    }
                }

                return null;  // No encontrado
            }
            catch (Exception)
            {
                // Any COM failure, such as having no active workbook, gives the same null as a
                // field that was not found.
                return null;
            }
            finally
            {
                // The collection is released before the workbook it was taken from.
                ComCleanup.Release(sc);
                ComCleanup.Release(workbook);
            }
        }

        public SparklineInfo GetSparklineInfo(string worksheet, string cellRef)
        {
            // A failed copy makes all null, and this method then returns null as well.
            var all = GetSparklines(worksheet);
            var cell = A1Range.Parse(cellRef);
            // A row or column of 0 is treated as an unusable cell reference, so nothing is
            // matched.
            if (all == null || cell == null || cell.FirstRow == 0 || cell.FirstColumn == 0) return null;
            // Sparklines are checked in list order and the first location that contains the cell
            // wins. For example, a location "A1:A5" contains cell "A3" at row 3, column 1.
            return all.FirstOrDefault(s =>
            {
                var r = A1Range.Parse(s.Location);
                return r != null && r.Contains(cell.FirstRow, cell.FirstColumn);
            });
        }

        public List<SparklineInfo> GetSparklines(string worksheet)
        {
            return ReadFromSavedCopy("GetSparklines(" + worksheet + ")", copy => SparklineXmlReader.Read(copy, worksheet));
        }

        /// <summary>
        /// Reads the XML of a saved copy of the workbook rather than the live one. Null means the
        /// copy could not be made or the reader threw, so callers cannot tell failure from absence.
        /// The what label and copyError are not used here.
        /// </summary>
        private T ReadFromSavedCopy<T>(string what, Func<string, T> read) where T : class
        {
            string copyError;
            // A null path means the copy could not be made, so no reader runs and no copy needs
            // releasing.
            string tmpPath = SaveTemporaryCopy(out copyError);
            if (tmpPath == null) return null;
            // The finally releases the temporary copy whether read returns normally or throws.
            try { return read(tmpPath); }
            catch (Exception) { return null; }
            finally { ReleaseTemporaryCopy(tmpPath); }
        }

        public WorksheetLayoutInfo GetWorksheetLayout(string worksheet)
        {
            return ReadFromSavedCopy("GetWorksheetLayout(" + worksheet + ")", copy => WorksheetLayoutXmlReader.Read(copy, worksheet));
        }

        public List<HyperlinkInfo> GetHyperlinks(string worksheet)
        {
            return ReadFromSavedCopy("GetHyperlinks(" + worksheet + ")", copy => HyperlinkXmlReader.Read(copy, worksheet));
        }

        public WorkbookPropertiesInfo GetWorkbookProperties()
        {
            // Readers that take only the copy's path are passed directly as method groups. The
            // lambdas elsewhere add the worksheet name.
            return ReadFromSavedCopy("GetWorkbookProperties", DocumentPropertiesXmlReader.Read);
        }

        public List<CellCommentInfo> GetCellComments(string worksheet)
        {
            return ReadFromSavedCopy("GetCellComments(" + worksheet + ")", copy => CommentXmlReader.Read(copy, worksheet));
        }

        public QuickAccessToolbarInfo GetQuickAccessToolbar()
        {
            return ReadFromSavedCopy("GetQuickAccessToolbar", QuickAccessToolbarXmlReader.Read);
        }

        public List<TableDefinitionInfo> GetTableDefinitions()
        {
            return ReadFromSavedCopy("GetTableDefinitions", TableXmlReader.ReadTables);
        }

        public List<AutoFilterInfo> GetAutoFilters(string worksheet)
        {
            return ReadFromSavedCopy("GetAutoFilters(" + worksheet + ")", copy => TableXmlReader.ReadAutoFilters(copy, worksheet));
        }
    }
}
