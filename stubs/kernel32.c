/* Stand-in for the Windows kernel32.dll, so that SybeRio runs on Linux: only SetDllDirectory,
   which SybeRio calls before its first call into the reader's library. The library is found
   through LD_LIBRARY_PATH instead, so the folder is not used. */
int SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}
