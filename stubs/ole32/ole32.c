/* A plain stand-in for the COM runtime (ole32.dll): there is no OLE here, so
   CoRegisterMessageFilter refuses with E_NOTIMPL and installs no filter. */
int CoRegisterMessageFilter(void *newFilter, void **oldFilter)
{
    *oldFilter = 0;
    return (int)0x80004001; /* E_NOTIMPL */
}
