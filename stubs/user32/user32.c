/*
 * Stand-in for Windows' user32 under Mono, not the real library: the two calls that SyncMonitor's
 * NativeMethods makes. The build compiles it into libuser32.so beside SyncMonitor.exe.
 */
#include <stdint.h>

/* The same number, in 0xC000 to 0xFFFF, for the same message name. */
int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 2166136261u;
    while (*name)
    {
        hash = (hash ^ (unsigned char)*name++) * 16777619u;
    }
    return 0xC000 + (int)(hash % 0x4000);
}

/* Window messages can't cross processes here: the post is taken and goes nowhere. */
int PostMessage(void *hwnd, int msg, void *wparam, void *lparam)
{
    return 1;
}
