using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace MileLix.Launcher.ExcelBridge
{
    /// <summary>
    /// Deterministic COM cleanup utilities for Excel Interop.
    /// 
    /// CRITICAL RULES:
    /// 1. NEVER use GC.Collect() as primary cleanup
    /// 2. NEVER hold COM references in static/singleton dictionaries
    /// 3. Release COM objects immediately after use
    /// 4. Use try/finally for deterministic cleanup
    /// </summary>
    public static class ComCleanup
    {
        /// <summary>
        /// Safely release a COM object. Call in finally blocks.
        /// </summary>
        public static void Release(object? comObject)
        {
            if (comObject == null) return;

            try
            {
                // Non-COM objects are skipped, so any object may be passed.
                if (Marshal.IsComObject(comObject))
                {
                    // This decrements the runtime wrapper's count by one; a wrapper obtained more
                    // than once may still hold Excel until every reference is released.
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch (InvalidComObjectException)
            {
                // COM object already released or invalid - safe to ignore
            }
            catch (Exception)
            {
                // Other exceptions - don't throw (cleanup should not fail)
            }
        }

        /// <summary>
        /// Safe COM member access wrapper - returns default(T) if sub-access fails.
        /// </summary>
        public static T? SafeGet<T>(Func<T?> accessor, T? defaultValue = default)
        {
            if (accessor == null) return defaultValue;

            try
            {
                // Any exception from the accessor yields defaultValue, so a failed read looks the
                // same as a stored default.
                return accessor();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    /// <summary>
    /// Disposable wrapper for COM objects with deterministic cleanup.
    /// Use this for any COM object that may not be released via finally block.
    /// </summary>
    public sealed class ComScope<T> : IDisposable where T : class
    {
        private T? _comObject;
        private bool _disposed;

        public T? Object
        {
            get
            {
                // After disposal the getter throws rather than hand out a released wrapper.
                if (_disposed)
                    throw new ObjectDisposedException("ComScope");
                return _comObject;
            }
        }

        public ComScope(T? comObject)
        {
            _comObject = comObject;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // The flag is set before releasing, so a second Dispose never releases the wrapper
                // twice, even when the release fails.
                _disposed = true;
                if (_comObject != null)
                {
                    ComCleanup.Release(_comObject);
                    _comObject = null;
                }
            }
        }
    }
}
