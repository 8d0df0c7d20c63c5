/*
 * Placeholder for the crash handler program crashpad_handler.exe, which is not rebuilt here: it
 * only has to exist beside CrashReporting.dll, and nothing starts it.
 */
#include <stdio.h>

int main(void)
{
    fputs("crashpad_handler.exe placeholder: no crash handler runs on this machine\n", stderr);
    return 1;
}
