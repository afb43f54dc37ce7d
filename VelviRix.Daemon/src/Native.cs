/*
 * Imports libc's geteuid, which returns the effective user ID.
 */
using System.Runtime.InteropServices;

static class Native
{
    [DllImport("libc", SetLastError = true)]
    public static extern uint geteuid();
}
