using System;
using System.Runtime.InteropServices;

namespace MileLix.Launcher
{
    /// <summary>
    /// The OLE message filter contract that OleMessageFilter implements and CoRegisterMessageFilter
    /// takes. Every method answers with a SERVERCALL_*, retry delay or PENDINGMSG_* code.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);

        [PreserveSig]
        int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);

        [PreserveSig]
        int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }
}
