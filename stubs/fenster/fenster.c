/* STAND-IN for the Windows API that Hauptfenster calls through DllImport (user32.dll and
 * dwmapi.dll), so that TorvaTra runs under Mono on Linux. Built by the start command into
 * libuser32.so and libdwmapi.so, which Mono finds on LD_LIBRARY_PATH. Plain answers: no window is
 * maximised, nothing is in front, every call succeeds and changes nothing. */
#include <stdint.h>

typedef intptr_t HANDLE;

/* user32 */
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(HANDLE h, int msg, intptr_t w, intptr_t l) { return 0; }
int GetSystemMetrics(int i) { return 0; }
int IsZoomed(HANDLE h) { return 0; }
int ShowWindow(HANDLE h, int befehl) { return 1; }
int SetForegroundWindow(HANDLE h) { return 1; }
HANDLE GetForegroundWindow(void) { return 0; }

/* dwmapi */
int DwmSetWindowAttribute(HANDLE h, int attr, void *wert, int groesse) { return 0; }
int DwmExtendFrameIntoClientArea(HANDLE h, void *raender) { return 0; }
