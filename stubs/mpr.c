/*
 * Stand-in for Windows' mpr.dll on machines that are not Windows.
 * Mono looks up DllImport("mpr.dll") as libmpr.so beside DownloadAgent.exe. A share such as
 * \\server\proxy is a plain folder there (MONO_IOMAP=all reads it as /server/proxy), so there is
 * no connection to make: WNetAddConnection2 answers NO_ERROR (0).
 */
int WNetAddConnection2W(void *netResource, const void *password, const void *userName, unsigned int flags)
{
    return 0;
}
