using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MileLix.Launcher
{
    /// <summary>
    /// Registers an IOleMessageFilter on the calling STA thread (CoRegisterMessageFilter).
    ///
    /// A registered message filter is OLE's standard way to say "the callee was busy — retry";
    /// with SERVERCALL_RETRYLATER the RPC runtime itself re-issues the call, so the calling code
    /// doesn't change at all.
    /// </summary>
    internal sealed class OleMessageFilter : IOleMessageFilter
    {
        /// <summary>
        /// The default 15 s cap on retrying rejected calls, polled every 250 ms.
        /// </summary>
        public const int DefaultMaxRetryMs = 15000;
        public const int RetryIntervalMs = 250;

        // SERVERCALL_* / PENDINGMSG_* per the OLE Message Filter contract.
        private const int SERVERCALL_ISHANDLED = 0;
        private const int SERVERCALL_RETRYLATER = 2;
        private const int PENDINGMSG_WAITDEFPROCESS = 2;
        private const int CANCEL_CALL = -1;

        private static OleMessageFilter s_instance;
        private static IOleMessageFilter s_previous;
        private static int s_maxRetryMs = DefaultMaxRetryMs;

        private OleMessageFilter() { }

        // ---- owner side ----

        public static bool IsRegistered => s_instance != null;

        /// <summary>
        /// Install the filter on the current thread; idempotent. The thread MUST be STA — COM
        /// rejects filters on an MTA thread.
        /// </summary>
        public static bool Register()
        {
            if (s_instance != null) return true;
            // Refuses on an MTA thread instead of throwing; a false result means no filter was
            // installed.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) return false;

            var mine = new OleMessageFilter();
            int hr = CoRegisterMessageFilter(mine, out IOleMessageFilter previous);
            // A failed registration leaves the static state untouched, so Register may be tried
            // again.
            if (hr != 0) return false;

            s_instance = mine;
            s_previous = previous;
            return true;
        }

        /// <summary>Remove the filter, restoring whatever was there before (normally none).</summary>
        public static void Revoke()
        {
            if (s_instance == null) return;
            // Static state is cleared in the finally block even if restoring throws, so
            // IsRegistered turns false.
            try { CoRegisterMessageFilter(s_previous, out _); }
            catch { /* best effort on the way out */ }
            finally { s_instance = null; s_previous = null; }
        }

        // ---- policy ----

        /// <summary>
        /// Cap how long the callee may reject a call before we give up. The cap can only be
        /// narrowed; disposing the result restores the previous cap.
        /// </summary>
        public static IDisposable LimitRetry(int maxRetryMs)
        {
            int prev = s_maxRetryMs;
            // The cap can only be narrowed and never goes below zero; e.g. with prev 15000, asking
            // for 3000 gives 3000, asking for 20000 keeps 15000.
            s_maxRetryMs = Math.Max(0, Math.Min(prev, maxRetryMs));
            return new RetryLimitScope(prev);
        }

        // ---- IOleMessageFilter (invoked by OLE) ----

        int IOleMessageFilter.HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
            => SERVERCALL_ISHANDLED;

        int IOleMessageFilter.RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // dwTickCount is the time elapsed since the first rejection, so retries stop once the
            // cap is reached.
            if (dwRejectType == SERVERCALL_RETRYLATER && dwTickCount < s_maxRetryMs)
                return RetryIntervalMs;             // >= 0 means: retry after this many ms
            // A cancel makes the caller see the rejection HRESULT, which ComErrors.IsBusy then
            // classifies.
            return CANCEL_CALL;                     // too long / not retryable — surface the error
        }

        int IOleMessageFilter.MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
            => PENDINGMSG_WAITDEFPROCESS;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        // Restores the previous cap on dispose.
        private sealed class RetryLimitScope : IDisposable
        {
            private readonly int _previous;
            private bool _disposed;
            public RetryLimitScope(int previous) { _previous = previous; }
            /// <summary>
            /// A second dispose is ignored; nested scopes must be disposed in reverse order, or an
            /// outer cap can be put back too early.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                s_maxRetryMs = _previous;
            }
        }
    }
}
