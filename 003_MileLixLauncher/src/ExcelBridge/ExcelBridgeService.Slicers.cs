/*
 * Lists the slicers in the active Excel workbook by walking its slicer caches and, within each
 * cache, its slicers, building one SlicerInfo per slicer. Cache-level fields are read once per
 * cache and copied into each entry for its slicers. Each collection and item fetched here is
 * released in a finally block, innermost first.
 */
using System;
using System.Collections.Generic;
using MileLix.Contracts.DTOs;
using MileLix.Contracts.Interfaces;

namespace MileLix.Launcher.ExcelBridge
{
    public partial class ExcelBridgeService : IExcelBridge
    {
        public List<SlicerInfo> GetAllSlicers()
        {
            dynamic workbook = null;
            dynamic sc = null;
            try
            {
                workbook = App.ActiveWorkbook;
                // With no active workbook the result is null, not an empty list, so callers must
                // handle both.
                if ((workbook == null)) return null;
                sc = workbook.SlicerCaches;
                var si = new List<SlicerInfo>();
                int ct = sc.Count;
                // Excel COM collections are 1-based, so both loops run from 1 through Count
                // inclusive.
                for (int idx = 1; idx <= ct; idx++)
                {
                    dynamic slicerCache = null;
                    dynamic slicers = null;
                    // A failure inside one cache is swallowed so the remaining caches are still
                    // scanned; entries already added from that cache stay in the list.
                    try
                    {
                        slicerCache = sc[idx];
                        var srcName = TryString(() => (string)slicerCache.SourceName);
                        var cacheName = TryString(() => (string)slicerCache.Name);
                        // A SlicerCacheType of 2 sets the timeline flag, which every slicer in
                        // this cache inherits.
                        var isTimeline = TryInt(() => (int)slicerCache.SlicerCacheType) == 2;
                        string pivotLink = ReadFirstPivotName(slicerCache);
                        slicers = slicerCache.Slicers;
                        int slicerCount = slicers.Count;
                        for (int j = 1; j <= slicerCount; j++)
                        {
                            dynamic slicer = null;
                            try
                            {
                                slicer = slicers[j];
                                var caption = TryString(() => (string)slicer.Caption);
                                string ws;
                                string position = ReadSlicerPosition(slicer, out ws);
                                // Name falls back to the slicer's Name when Caption is null.
                                si.Add(new SlicerInfo
                                {
                                    Name = caption ?? TryString(() => (string)slicer.Name),
                                    SlicerName = TryString(() => (string)slicer.Name),
                                    Caption = caption,
                                    CacheName = cacheName,
                                    SourceField = srcName,
                                    LinkedPivotTable = pivotLink,
                                    Position = position,
                                    Worksheet = ws,
                                    IsTimeline = isTimeline
                                });
                            }
                            finally { ComCleanup.Release(slicer); }
                        }
                    }
                    catch (Exception) { }
                    finally { ComCleanup.Release(slicers); ComCleanup.Release(slicerCache); }
                }
                // A workbook without slicer caches yields an empty list; an outer failure yields
                // null instead.
                return si;
            }
            catch (Exception) { return null; }
            finally { ComCleanup.Release(sc); ComCleanup.Release(workbook); }
        }
    }
}
