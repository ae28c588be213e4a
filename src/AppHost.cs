/*
 * Locates an Edge or WebView2 executable and finds, checks and ends the Edge processes and
 * top-level windows tied to one profile directory. Process sets are built two ways. ProfilePids is
 * loose: seed pids, any msedge-named process whose command line contains the profile path, and
 * their descendants. StrictProfilePids opens each msedge-named process and requires both an Edge
 * image file name and an exact --user-data-dir token, read from that process's own memory.
 * FindMatchingWindow turns either set into a window handle. PrepareProfile clears restore state
 * before a launch, and KillProfileHosts ends strict matches through the same handle it checked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Elsaro.Launch {
  // Lifecycle proof for Elsaro's dedicated Edge app host. This distinguishes
  // our launched/workarea identity from merely having our private --app title.
  internal static class AppHost {
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc lpEnumFunc,
                                                             IntPtr lParam);
    /// <summary>
    /// Callback shape for EnumWindows; returning false from it stops the enumeration early.
    /// </summary>
    delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd,
                                                                          out uint processId);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(
      IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(
      IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("kernel32.dll")] static extern IntPtr CreateToolhelp32Snapshot(
      uint dwFlags, uint th32ProcessID);
    /// <summary>
    /// Sequential Unicode layout filled in by Process32First and Process32Next; szExeFile is
    /// marshalled as a fixed 260-character inline buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessEntry {
      public uint dwSize;
      public uint cntUsage;
      public uint th32ProcessID;
      public IntPtr th32DefaultHeapID;
      public uint th32ModuleID;
      public uint cntThreads;
      public uint th32ParentProcessID;
      public int pcPriClassBase;
      public uint dwFlags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
      public string szExeFile;
    }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool
      Process32First(IntPtr hSnapshot, ref ProcessEntry lppe);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool
      Process32Next(IntPtr hSnapshot, ref ProcessEntry lppe);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr hObject);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access,
                                                               bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool
      QueryFullProcessImageName(IntPtr process, int flags,
                                StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] static extern bool TerminateProcess(IntPtr process,
                                                                    uint exitCode);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr handle,
                                                                       uint milliseconds);
    [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(
      IntPtr process, IntPtr address, byte[] buffer, IntPtr size, out IntPtr read);
    [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(
      IntPtr process, int infoClass, ref ProcessBasicInfo info,
      int size, out int returned);
    /// <summary>
    /// Access rights combined for OpenProcess: query and memory read are enough to inspect a
    /// process, while KillProfileHosts adds terminate and synchronize so one handle can be checked,
    /// ended and waited on.
    /// </summary>
    const uint ProcessTerminate = 0x0001;
    const uint ProcessVmRead = 0x0010;
    const uint ProcessQueryInformation = 0x0400;
    const uint Synchronize = 0x00100000;
    /// <summary>
    /// Output of NtQueryInformationProcess class 0; only PebBaseAddress is read, by
    /// CommandLineFromHandle.
    /// </summary>
    struct ProcessBasicInfo {
      public IntPtr Reserved1;
      public IntPtr PebBaseAddress;
      public IntPtr Reserved2_0;
      public IntPtr Reserved2_1;
      public IntPtr UniqueProcessId;
      public IntPtr InheritedFromUniqueProcessId;
    }

    /// <summary>
    /// Returns the first msedge.exe under Microsoft\Edge\Application in Program Files, then Program
    /// Files (x86), then local application data, or null when none exists; empty special-folder
    /// paths are skipped.
    /// </summary>
    internal static string FindEdge() {
      string[] roots = {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
      };
      for (int i = 0; i < roots.Length; i++) {
        if (String.IsNullOrEmpty(roots[i])) continue;
        string exe = Path.Combine(roots[i],
          "Microsoft", "Edge", "Application", "msedge.exe");
        if (File.Exists(exe)) return exe;
      }
      return null;
    }

    // The newest installed WebView2 runtime, used when Edge itself is missing.
    internal static string FindWebView2() {
      string[] roots = {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
      };
      string best = null;
      string bestVersion = null;
      for (int i = 0; i < roots.Length; i++) {
        if (String.IsNullOrEmpty(roots[i])) continue;
        string appDir = Path.Combine(roots[i], "Microsoft", "EdgeWebView", "Application");
        if (!Directory.Exists(appDir)) continue;
        string[] versions = Directory.GetDirectories(appDir);
        for (int v = 0; v < versions.Length; v++) {
          string exe = Path.Combine(versions[v], "msedgewebview2.exe");
          if (!File.Exists(exe)) continue;
          string name = Path.GetFileName(versions[v]);
          if (best == null || NewerVersion(name, bestVersion)) {
            best = exe;
            bestVersion = name;
          }
        }
      }
      return best;
    }

    /// <summary>
    /// Parses trimmed file text as a pid; false for a missing file, unparsable text, zero, a
    /// negative value or any IO error. On false, pid can still hold a parsed non-positive number
    /// such as -5.
    /// </summary>
    internal static bool ReadPid(string file, out int pid) {
      pid = 0;
      try {
        if (!File.Exists(file)) return false;
        return Int32.TryParse(File.ReadAllText(file).Trim(), out pid) && pid > 0;
      } catch { return false; }
    }

    /// <summary>
    /// Name test is a substring, so msedgewebview2 also counts; a pid that no longer exists throws
    /// in GetProcessById and yields false.
    /// </summary>
    internal static bool EdgeProcess(int pid) {
      try {
        Process p = Process.GetProcessById(pid);
        if (p.HasExited) return false;
        string name = p.ProcessName;
        return name != null &&
               name.IndexOf("msedge", StringComparison.OrdinalIgnoreCase) >= 0;
      } catch { return false; }
    }

    /// <summary>
    /// Grows seen in place with processes from one snapshot whose parent pid is already in seen, so
    /// children of every pid present join, not only those of rootPid.
    /// </summary>
    internal static void AddDescendants(int rootPid, List<int> seen) {
      // Flag 2 requests a process snapshot; both zero and -1 (INVALID_HANDLE_VALUE) are treated as
      // failure, leaving seen unchanged.
      IntPtr snap = CreateToolhelp32Snapshot(0x00000002, 0);
      if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return;
      try {
        ProcessEntry entry = new ProcessEntry();
        // Process32First requires dwSize to hold the marshalled struct size before the first call.
        entry.dwSize = (uint)Marshal.SizeOf(typeof(ProcessEntry));
        Dictionary<int, int> parents = new Dictionary<int, int>();
        if (!Process32First(snap, ref entry)) return;
        do {
          // Maps child pid to parent pid; a repeated pid keeps the last entry seen.
          parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
        } while (Process32Next(snap, ref entry));
        // Passes repeat until one adds nothing, so deeper generations join. With seen {100} and
        // entries 200→100 and 300→200, 300 may be skipped in the pass that adds 200 and is then
        // picked up by the next pass.
        bool grew = true;
        while (grew) {
          grew = false;
          foreach (KeyValuePair<int, int> pair in parents) {
            if (seen.Contains(pair.Value) && !seen.Contains(pair.Key)) {
              seen.Add(pair.Key);
              grew = true;
            }
          }
        }
      } finally { CloseHandle(snap); }
    }

    /// <summary>
    /// Only the owning process id is returned; the thread id result is discarded.
    /// </summary>
    internal static uint WindowProcessId(IntPtr hwnd) {
      uint pid;
      GetWindowThreadProcessId(hwnd, out pid);
      return pid;
    }

    // A window value proves nothing by itself: verify EVERY gate here so
    // no caller can ask for "our window" without getting it. Gates: the
    // window's process is one of OUR pids, it is visible and top-level
    // (no owner), its class is Edge's Chrome_WidgetWin_1,
    // and — for the titled case — its title carries Elsaro, i.e. it is
    // our --app host and not a regular window of the same profile.
    internal static IntPtr FindMatchingWindow(IList<int> pids, bool requireTitle) {
      if (pids == null || pids.Count == 0) return IntPtr.Zero;
      IntPtr found = IntPtr.Zero;
      // The callback records the first window that passes every gate and returns false to stop
      // EnumWindows, so with several matches the earliest in enumeration order wins.
      EnumProc cb = delegate(IntPtr hwnd, IntPtr lParam) {
        if (!IsWindowVisible(hwnd)) return true;
        // GetWindow command 4 asks for the owner window; any owned popup or dialog is skipped.
        if (GetWindow(hwnd, 4) != IntPtr.Zero) return true;
        uint pid;
        GetWindowThreadProcessId(hwnd, out pid);
        bool ours = false;
        for (int i = 0; i < pids.Count; i++) {
          if (pids[i] == (int)pid) { ours = true; break; }
        }
        if (!ours) return true;
        StringBuilder cls = new StringBuilder(256);
        // Class names longer than the 256-character buffer are truncated and will not equal
        // Chrome_WidgetWin_1.
        GetClassName(hwnd, cls, cls.Capacity);
        if (!String.Equals(cls.ToString(), "Chrome_WidgetWin_1",
                           StringComparison.Ordinal)) return true;
        if (requireTitle) {
          StringBuilder title = new StringBuilder(512);
          GetWindowText(hwnd, title, title.Capacity);
          // Elsaro may appear anywhere in the title, in any letter case.
          if (title.ToString().IndexOf("Elsaro", StringComparison.OrdinalIgnoreCase) < 0)
            return true;
        }
        found = hwnd;
        return false;
      };
      EnumWindows(cb, IntPtr.Zero);
      return found;
    }

    /// <summary>
    /// Compares dot-separated parts numerically from left to right. Missing or non-numeric parts
    /// count as 0, so 1.2 against 1.2.0 is not newer, and 1.10 beats 1.9 because 10 &gt; 9.
    /// </summary>
    static bool NewerVersion(string candidate, string current) {
      string[] a = candidate.Split('.');
      string[] b = current.Split('.');
      int count = a.Length > b.Length ? a.Length : b.Length;
      for (int i = 0; i < count; i++) {
        int av = 0, bv = 0;
        if (i < a.Length) Int32.TryParse(a[i], out av);
        if (i < b.Length) Int32.TryParse(b[i], out bv);
        if (av != bv) return av > bv;
      }
      return false;
    }

    // PID set of the app host: the given extra pids, every msedge process
    // whose command line contains the profile path, and the descendants of
    // the first pid in the set.
    internal static List<int> ProfilePids(string profile, IList<int> extra) {
      // Seed pids keep their order with duplicates and non-positive values dropped, so the first
      // valid seed stays at index 0.
      List<int> pids = new List<int>();
      if (extra != null) {
        for (int i = 0; i < extra.Count; i++) {
          if (extra[i] > 0 && !pids.Contains(extra[i])) pids.Add(extra[i]);
        }
      }
      // Trailing backslashes are trimmed so a profile given as C:\r\browser\ still matches
      // C:\r\browser. The test is a case-insensitive substring of the whole command line, not the
      // token check HasProfileDirToken makes.
      string marker = String.IsNullOrEmpty(profile) ? "" : profile.TrimEnd('\\');
      if (marker.Length > 0) {
        Process[] all;
        try { all = Process.GetProcesses(); }
        catch { all = new Process[0]; }
        for (int i = 0; i < all.Length; i++) {
          Process p = all[i];
          try {
            string name = p.ProcessName;
            if (name == null ||
                name.IndexOf("msedge", StringComparison.OrdinalIgnoreCase) < 0) continue;
            // CommandLine returns empty when the process cannot be opened or read, so such
            // processes fail the marker test and are skipped.
            string cmd = CommandLine(p.Id);
            if (cmd.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (!pids.Contains(p.Id)) pids.Add(p.Id);
          } catch {
          }
        }
      }
      // AddDescendants grows the list from every pid it already holds; an empty list skips the
      // snapshot entirely.
      if (pids.Count > 0) AddDescendants(pids[0], pids);
      return pids;
    }

    // True when the command line carries a --user-data-dir= argument that
    // names exactly this profile, quoted or unquoted.
    internal static bool HasProfileDirToken(string cmd, string profile) {
      if (String.IsNullOrEmpty(cmd) || String.IsNullOrEmpty(profile)) return false;
      string marker = profile.TrimEnd('\\');
      if (marker.Length == 0) return false;
      int index = 0;
      // Every occurrence of the flag is tried in turn; index moves one past each hit, so a
      // rejected hit does not stop the search.
      while (index < cmd.Length) {
        int token = cmd.IndexOf("--user-data-dir=", index,
                                StringComparison.OrdinalIgnoreCase);
        if (token < 0) return false;
        index = token + 1;
        // The flag must open the command line or follow a space, tab or quote; a hit inside a
        // longer argument such as --x--user-data-dir= is passed over.
        if (token > 0) {
          char before = cmd[token - 1];
          if (before != ' ' && before != '\t' && before != '"') continue;
        }
        int valueStart = token + "--user-data-dir=".Length;
        bool quoted = valueStart < cmd.Length && cmd[valueStart] == '"';
        if (quoted) valueStart++;
        // Example with profile C:\r\browser: --user-data-dir="C:\r\browser" matches, then finds a
        // closing quote and returns true. --user-data-dir=C:\r\browser2 matches the prefix but is
        // followed by '2', so it is rejected and the search continues.
        if (cmd.Length - valueStart >= marker.Length &&
            String.Compare(cmd, valueStart, marker, 0, marker.Length,
                           StringComparison.OrdinalIgnoreCase) == 0) {
          int end = valueStart + marker.Length;
          // At the very end of the command line an unquoted value is complete, while a quoted one
          // lacks its closing quote and is refused.
          if (end == cmd.Length) return !quoted;
          char after = cmd[end];
          if (quoted) {
            if (after == '"') return true;
          } else if (after == '"' || after == ' ' || after == '\t') {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Compares only the file name, case-insensitively, against the Edge and WebView2 executables.
    /// </summary>
    static bool EdgeImageName(string file) {
      if (String.IsNullOrEmpty(file)) return false;
      string name = Path.GetFileName(file);
      return String.Equals(name, "msedge.exe", StringComparison.OrdinalIgnoreCase) ||
             String.Equals(name, "msedgewebview2.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both checks read through the same open handle, so they describe the same process even if its
    /// pid number is later reused.
    /// </summary>
    static bool StrictProfileHandle(IntPtr handle, string profile) {
      if (handle == IntPtr.Zero) return false;
      if (!EdgeImageName(ImagePath(handle))) return false;
      return HasProfileDirToken(CommandLineFromHandle(handle), profile);
    }

    /// <summary>
    /// Collects pids of processes whose name contains msedge. Each Process object is disposed, and
    /// one that exits or cannot be read mid-loop is skipped by the catch.
    /// </summary>
    static List<int> EdgeCandidatePids() {
      List<int> found = new List<int>();
      Process[] all;
      try { all = Process.GetProcesses(); }
      catch { return found; }
      for (int i = 0; i < all.Length; i++) {
        try {
          string name = all[i].ProcessName;
          if (name != null && name.IndexOf("msedge",
              StringComparison.OrdinalIgnoreCase) >= 0) found.Add(all[i].Id);
        } catch {
        } finally { all[i].Dispose(); }
      }
      return found;
    }

    // Current snapshot of the Edge processes that own the profile. The
    // process-image and profile-token checks make recycled PIDs visible.
    internal static List<int> StrictProfilePids(string profile) {
      List<int> found = new List<int>();
      if (String.IsNullOrEmpty(profile)) return found;
      List<int> candidates = EdgeCandidatePids();
      for (int i = 0; i < candidates.Count; i++) {
        if (IsStrictProfileProcess(candidates[i], profile)) found.Add(candidates[i]);
      }
      return found;
    }

    internal static bool IsStrictProfileProcess(int pid, string profile) {
      if (pid <= 0 || String.IsNullOrEmpty(profile)) return false;
      // A process that cannot be opened with query and memory-read rights counts as not belonging
      // to the profile.
      IntPtr handle = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, pid);
      if (handle == IntPtr.Zero) return false;
      try { return StrictProfileHandle(handle, profile); }
      finally { CloseHandle(handle); }
    }

    // Terminates every Edge process whose image and --user-data-dir, read
    // from its own handle, match the profile; recycled PIDs, other profiles
    // and processes that cannot be opened are left alone.
    internal static void KillProfileHosts(string profile) {
      if (String.IsNullOrEmpty(profile)) return;
      List<int> candidates = EdgeCandidatePids();
      for (int i = 0; i < candidates.Count; i++) {
        // The pid is opened once with inspect, terminate and wait rights, so the process that
        // passes the profile check is exactly the one terminated.
        IntPtr process = OpenProcess(ProcessQueryInformation | ProcessVmRead |
                                     ProcessTerminate | Synchronize, false,
                                     candidates[i]);
        if (process == IntPtr.Zero) continue;
        try {
          if (!StrictProfileHandle(process, profile)) continue;
          if (TerminateProcess(process, 1)) {
            // Waits at most 2000 ms for the exit; the wait result is ignored, so a slow exit just
            // moves on to the next candidate.
            WaitForSingleObject(process, 2000);
          }
        } catch {
        } finally {
          CloseHandle(process);
        }
      }
    }

    // Prior tab/session restore state is destroyed before Edge starts,
    // and a persisted window_placement is reset.
    internal static void PrepareProfile(string profile) {
      string defaultDir = Path.Combine(profile, "Default");
      // If profile\Default cannot be created, nothing else in the profile is touched.
      try { Directory.CreateDirectory(defaultDir); } catch { return; }
      // Each restore file is deleted separately, so a locked or undeletable file does not stop the
      // others.
      string[] stale = { "Last Session", "Last Tabs",
                         "Current Session", "Current Tabs" };
      for (int i = 0; i < stale.Length; i++) {
        try {
          string file = Path.Combine(defaultDir, stale[i]);
          if (File.Exists(file)) File.Delete(file);
        } catch {}
      }
      try {
        string sessions = Path.Combine(defaultDir, "Sessions");
        if (Directory.Exists(sessions)) Directory.Delete(sessions, true);
      } catch {}
      ResetPlacement(Path.Combine(defaultDir, "Preferences"));
    }

    /// <summary>
    /// Replaces every "window_placement" object that contains no nested braces with a fixed
    /// rectangle. Left 80 and top 80 to right 1360 and bottom 880 gives 1280 by 800, the same
    /// position and size the launch arguments request. The file is rewritten only when a
    /// replacement occurred, and any IO error is ignored.
    /// </summary>
    static void ResetPlacement(string file) {
      try {
        if (!File.Exists(file)) return;
        string json = File.ReadAllText(file);
        string fresh = System.Text.RegularExpressions.Regex.Replace(
          json,
          "\"window_placement\"\\s*:\\s*\\{[^{}]*\\}",
          "\"window_placement\":{\"left\":80,\"top\":80,\"right\":1360,\"bottom\":880,\"maximized\":false}");
        if (fresh != json) File.WriteAllText(file, fresh);
      } catch {}
    }

    /// <summary>
    /// Returns empty when the process cannot be opened, so callers' substring and token tests
    /// simply fail.
    /// </summary>
    static string CommandLine(int pid) {
      IntPtr handle = OpenProcess(ProcessQueryInformation | ProcessVmRead, false, pid);
      if (handle == IntPtr.Zero) return "";
      try { return CommandLineFromHandle(handle); }
      finally { CloseHandle(handle); }
    }

    // Full image path of the process behind the handle; empty when unavailable.
    static string ImagePath(IntPtr handle) {
      try {
        StringBuilder path = new StringBuilder(1024);
        // capacity goes in as the buffer size in characters and comes back as the count written,
        // which bounds the returned string.
        int capacity = path.Capacity;
        if (!QueryFullProcessImageName(handle, 0, path, ref capacity)) return "";
        return path.ToString(0, capacity);
      } catch { return ""; }
    }

    static string CommandLineFromHandle(IntPtr handle) {
      if (handle == IntPtr.Zero) return "";
      try {
        ProcessBasicInfo info = new ProcessBasicInfo();
        int returned;
        // A nonzero status or a null PEB address gives an empty command line.
        int status = NtQueryInformationProcess(
          handle, 0, ref info, Marshal.SizeOf(typeof(ProcessBasicInfo)), out returned);
        if (status != 0 || info.PebBaseAddress == IntPtr.Zero) return "";
        // Reads an 8-byte pointer at PEB+0x20, then a 16-byte block at that target plus 0x70;
        // these offsets and 8-byte pointer reads follow the 64-bit process layout.
        IntPtr parameters = ReadPtr(handle, IntPtr.Add(info.PebBaseAddress, 0x20));
        if (parameters == IntPtr.Zero) return "";
        byte[] text = new byte[16];
        IntPtr read;
        if (!ReadProcessMemory(handle, IntPtr.Add(parameters, 0x70),
                               text, new IntPtr(16), out read)) return "";
        // The block holds a byte length in its first two bytes and a buffer address at byte 8. For
        // example, length 120 decodes to 60 UTF-16 characters; a zero length, more than 32768
        // bytes or a null buffer yields empty.
        int length = BitConverter.ToUInt16(text, 0);
        long buffer = BitConverter.ToInt64(text, 8);
        if (length <= 0 || length > 32768 || buffer == 0) return "";
        byte[] raw = new byte[length];
        if (!ReadProcessMemory(handle, new IntPtr(buffer), raw,
                               new IntPtr(length), out read)) return "";
        return Encoding.Unicode.GetString(raw);
      } catch { return ""; }
    }

    /// <summary>
    /// Returns zero when the read fails, which callers treat the same as a null pointer.
    /// </summary>
    static IntPtr ReadPtr(IntPtr process, IntPtr address) {
      byte[] raw = new byte[8];
      IntPtr read;
      if (!ReadProcessMemory(process, address, raw, new IntPtr(8), out read)) {
        return IntPtr.Zero;
      }
      return new IntPtr(BitConverter.ToInt64(raw, 0));
    }
  }
}
