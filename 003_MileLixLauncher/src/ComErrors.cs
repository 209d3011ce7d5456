using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MileLix.Launcher
{
    internal static class ComErrors
    {
        // HRESULTs that mean "Excel is temporarily unable to take a COM call".
        // These are transient: retrying clears them.
        private const int RPC_E_CALL_REJECTED       = unchecked((int)0x80010001);
        private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);
        private const int VBA_E_IGNORE              = unchecked((int)0x800AC472);

        /// <summary>True when <paramref name="ex"/> is one of Excel's "busy / try again" rejections.</summary>
        public static bool IsBusy(Exception ex)
        {
            // Unwrap runs inside TryGetHResult, so a TargetInvocationException wrapper is looked
            // through here too.
            if (!TryGetHResult(ex, out int hr)) return false;
            // Only these three codes count as busy; any other HRESULT, or a non-COM exception,
            // returns false.
            return hr == RPC_E_CALL_REJECTED || hr == RPC_E_SERVERCALL_RETRYLATER || hr == VBA_E_IGNORE;
        }

        // RPC-level "the other end is gone" errors. Separate from IsBusy because the recovery
        // is different: a busy call should be RETRIED, a disconnected one should FORCE A RECONNECT.
        private const int RPC_E_DISCONNECTED         = unchecked((int)0x80010108);
        private const int RPC_S_SERVER_UNAVAILABLE   = unchecked((int)0x800706BA);
        private const int RPC_S_CALL_FAILED          = unchecked((int)0x800706BE);
        private const int CO_E_OBJNOTCONNECTED       = unchecked((int)0x800401FD);

        /// <summary>True when Excel's RCW points at a process that is no longer reachable.</summary>
        public static bool IsDisconnected(Exception ex)
        {
            // Unwrapped first so the type test below sees the real exception, not the reflection
            // wrapper.
            ex = Unwrap(ex);
            // Checked by type before the HRESULT because the exception's type alone marks a dead
            // RCW.
            if (ex is InvalidComObjectException) return true;   // "has been separated from its underlying RCW"
            if (!TryGetHResult(ex, out int hr)) return false;
            return hr == RPC_E_DISCONNECTED || hr == RPC_S_SERVER_UNAVAILABLE
                || hr == RPC_S_CALL_FAILED  || hr == CO_E_OBJNOTCONNECTED;
        }

        private static bool TryGetHResult(Exception ex, out int hr)
        {
            ex = Unwrap(ex);
            // A null exception, or one whose innermost cause is null, is never classified.
            hr = 0; if (ex == null) return false;
            // InvalidComObjectException is the managed exception the runtime raises when a previously
            // released/disconnected RCW gets touched again.
            if (ex is COMException || ex is InvalidComObjectException) { hr = ex.HResult; return true; }
            return false;
        }

        // Late-bound COM calls through Reflection.InvokeMember wrap the real COM error in a
        // TargetInvocationException, so classification has to look through that wrapper first.
        private static Exception Unwrap(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }
    }
}
