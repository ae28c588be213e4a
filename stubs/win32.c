/* Stand-in for the Windows API that Elsaro imports (user32, kernel32, ntdll, shell32), for Mono
   off Windows; Elsaro.exe.config maps those DLL names here. It answers as a Windows desktop that
   has no top-level window and no process this program may open. Only imported functions. */
#include <stdint.h>

typedef int BOOL;
typedef void *HANDLE;

/* user32 */
BOOL EnumWindows(void *callback, intptr_t lParam) { return 1; }
unsigned GetWindowThreadProcessId(HANDLE hWnd, unsigned *processId) {
  if (processId) *processId = 0;
  return 0;
}
BOOL IsWindowVisible(HANDLE hWnd) { return 0; }
int GetClassName(HANDLE hWnd, void *className, int maxCount) { return 0; }
int GetWindowText(HANDLE hWnd, void *text, int maxCount) { return 0; }
HANDLE GetWindow(HANDLE hWnd, unsigned cmd) { return 0; }
intptr_t SendMessage(HANDLE hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
BOOL PostMessage(HANDLE hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
BOOL ShowWindow(HANDLE hWnd, int cmdShow) { return 0; }
BOOL SetForegroundWindow(HANDLE hWnd) { return 0; }
BOOL AllowSetForegroundWindow(int processId) { return 1; }

/* kernel32 */
HANDLE CreateToolhelp32Snapshot(unsigned flags, unsigned processId) { return (HANDLE)(intptr_t)-1; }
BOOL Process32First(HANDLE snapshot, void *entry) { return 0; }
BOOL Process32Next(HANDLE snapshot, void *entry) { return 0; }
BOOL CloseHandle(HANDLE object) { return 1; }
HANDLE OpenProcess(unsigned access, BOOL inherit, int processId) { return 0; }
BOOL QueryFullProcessImageName(HANDLE process, int flags, void *name, int *size) { return 0; }
BOOL TerminateProcess(HANDLE process, unsigned exitCode) { return 0; }
unsigned WaitForSingleObject(HANDLE handle, unsigned milliseconds) { return 0xFFFFFFFFu; } /* WAIT_FAILED */
BOOL ReadProcessMemory(HANDLE process, void *address, void *buffer, intptr_t size, intptr_t *read) {
  return 0;
}

/* ntdll */
int NtQueryInformationProcess(HANDLE process, int infoClass, void *info, int size, int *returned) {
  return (int)0xC0000002; /* STATUS_NOT_IMPLEMENTED */
}

/* shell32 */
int SetCurrentProcessExplicitAppUserModelID(const void *appId) { return 0; } /* S_OK */
int SHGetPropertyStoreForWindow(HANDLE hWnd, const void *riid, void **store) {
  if (store) *store = 0;
  return (int)0x80004001; /* E_NOTIMPL */
}
