/* Stand-in for the Windows API: the functions that src/ imports from user32, gdi32, kernel32,
 * psapi and dwmapi, built into libwin32.so, to which stubs/App.config maps those DLL names.
 * Windows is the host these machines lack; this answers from the X server that DISPLAY names,
 * and where X has nothing like a Windows feature it says "no" the way Windows does. */
#include <signal.h>
#include <stdint.h>

/* Per-monitor DPI awareness: nothing to do on X. */
void *SetProcessDpiAwarenessContext(void *context) { return (void *)1; }

/* Processes: a handle is only opened for a process that exists. */
void *GetCurrentProcess(void) { return (void *)-1; }
void *OpenProcess(unsigned access, int inherit, int pid) {
	return pid > 0 && kill(pid, 0) == 0 ? (void *)(intptr_t)pid : 0;
}
int CloseHandle(void *h) { return 1; }
/* Linux has no working set to empty. */
int EmptyWorkingSet(void *h) { return h != 0; }
