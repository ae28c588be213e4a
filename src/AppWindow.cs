using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Elsaro.Launch {
  // Presents the runtime's private app window: focus the existing one or
  // start a dedicated Edge --app=<url> host with its own profile.
  internal static class AppWindow {
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int dwProcessId);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg,
                                                               IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, int msg,
                                                             IntPtr wParam, IntPtr lParam);
    const int SwRestore = 9;
    const int SwShow = 5;
    const int TitleWaitMs = 15000;
    const int WmClose = 0x0010;
    static Icon heldIcon;

    internal static void Open(string url, string root, string elsaroExe) {
      // -1 lets any process take the foreground, so the Edge host started later may bring its own
      // window forward.
      AllowSetForegroundWindow(-1);
      OpenWorker(url, root, elsaroExe);
    }

    static Mutex gate;
    static void OpenWorker(string url, string root, string elsaroExe) {
      // Only loopback http URLs with an explicit port are ever opened; anything else is silently
      // ignored.
      if (url == null) return;
      if (url.IndexOf("http://127.0.0.1:", StringComparison.Ordinal) != 0 &&
          url.IndexOf("http://localhost:", StringComparison.Ordinal) != 0) return;
      // When the gate cannot be taken within the wait, another launcher is mid-open; this one only
      // tries to raise a window and never launches a second host.
      if (!TryOwn()) { FocusExisting(root, elsaroExe); return; }
      try {
        // Re-checked after taking the gate because the previous owner may have just finished
        // showing the window.
        if (FocusExisting(root, elsaroExe)) return;
        ShowFresh(url, root, elsaroExe);
      } finally { Release(); }
    }

    static bool TryOwn() {
      if (gate == null) gate = new Mutex(false, @"Local\Elsaro.AppWindow");
      // An abandoned mutex still grants ownership to this thread, so a crashed earlier launcher
      // does not block later ones.
      try { return gate.WaitOne(8000); } catch (AbandonedMutexException) { return true; }
    }
    static void Release() { try { if (gate != null) gate.ReleaseMutex(); } catch {} }

    internal static bool HasTitledWindow(string profile) {
      List<int> pids = AppHost.ProfilePids(profile, null);
      return AppHost.FindMatchingWindow(pids, true) != IntPtr.Zero;
    }

    // Window minus title: the single launch candidate Edge is still
    // painting. Pid membership is its own app-host descendant gate.
    internal static bool HasProfileWindow(string profile) {
      List<int> pids = AppHost.ProfilePids(profile, null);
      return AppHost.FindMatchingWindow(pids, false) != IntPtr.Zero;
    }

    // Graceful close of ONLY our own app window: WM_CLOSE, no KILL,
    // no other-browser window ever targeted. Re-enumerates by the
    // profile marker each pass so Edge's HWND handoff between its
    // main pid and the surviving window host cannot leave a survivor
    // holding the profile. The window is re-verified immediately
    // before the post, so a handle recycled to another process is
    // never signalled. True when nothing matching survives the wait.
    internal static bool CloseGracefully(string profile, int waitMs) {
      List<IntPtr> posted = new List<IntPtr>();
      DateTime started = DateTime.UtcNow;
      while (true) {
        IntPtr target = IntPtr.Zero;
        List<int> live;
        try {
          live = AppHost.StrictProfilePids(profile);
          target = AppHost.FindMatchingWindow(live, false);
        } catch { return true; }
        if (target == IntPtr.Zero) return true;
        // Each handle gets WM_CLOSE once; later passes only wait for it to disappear.
        if (!posted.Contains(target)) {
          posted.Add(target);
          int ownerPid = (int)AppHost.WindowProcessId(target);
          // A window whose owner is not a current strict profile process is never signalled, and
          // the close is reported as not complete.
          if (ownerPid <= 0 || !live.Contains(ownerPid) ||
              !AppHost.IsStrictProfileProcess(ownerPid, profile)) {
            return false;
          }
          try { PostMessage(target, WmClose, IntPtr.Zero, IntPtr.Zero); }
          catch {}
        }
        // Checked after posting so even waitMs of 0 sends one close before returning false.
        if ((DateTime.UtcNow - started).TotalMilliseconds >= waitMs)
          return false;
        Thread.Sleep(200);
      }
    }

    // A second launch raising Elsaro's existing app window. Only ever
    // acts on our own profile windows — never brings another Edge
    // window forward.
    internal static void FocusOnly(string root, string elsaroExe) {
      FocusExisting(root, elsaroExe);
    }

    // True when an existing app window was raised; false when none is
    // registered and the caller should fall through to a fresh open.
    static bool FocusExisting(string root, string elsaroExe) {
      string profile = Path.Combine(root, "browser");
      IntPtr existing = AppHost.FindMatchingWindow(AppHost.ProfilePids(profile, null), true);
      if (existing == IntPtr.Zero) return false;
      Remember(root, existing);
      Identify(existing, elsaroExe);
      return true;
    }

    // Launches a dedicated app host on the profile and waits for its titled
    // window; falls back to the default browser when the launch fails or no
    // window appears in time.
    static void ShowFresh(string url, string root, string elsaroExe) {
      string profile = Path.Combine(root, "browser");
      string edge = AppHost.FindEdge();
      if (edge == null) edge = AppHost.FindWebView2();
      if (edge == null) { ShellOpen(url); return; }

      try {
        Directory.CreateDirectory(profile);
      } catch {
        ShellOpen(url);
        return;
      }

      // Sent before the app host starts; any failure or timeout is ignored so launching never
      // depends on the lock.
      LockSessions(url);
      bool launched = false;
      int launchedPid = 0;
      DateTime started = DateTime.UtcNow;

      while (true) {
        // The launched pid seeds the set so its descendants are searched even before any command
        // line can be read to carry the profile marker.
        List<int> seedPids = new List<int>();
        if (launchedPid > 0) seedPids.Add(launchedPid);
        List<int> pids = AppHost.ProfilePids(profile, seedPids);
        IntPtr existing = AppHost.FindMatchingWindow(pids, true);
        IntPtr chromeExisting = AppHost.FindMatchingWindow(pids, false);
        long elapsed = (long)(DateTime.UtcNow - started).TotalMilliseconds;
        string action = NextAction(existing != IntPtr.Zero,
                                   chromeExisting != IntPtr.Zero,
                                   launched, elapsed);

        if (action == "focus") {
          Remember(root, existing);
          Identify(existing, elsaroExe);
          return;
        }

        if (action == "launch") {
          // Hosts already on the profile are ended first so the new instance owns the profile
          // instead of handing the URL to a stale process.
          AppHost.KillProfileHosts(profile);
          AppHost.PrepareProfile(profile);
          Process child = Launch(edge, url, profile);
          launched = true;
          // A failed start breaks out to the default-browser fallback; launched is already true so
          // NextAction never retries.
          if (child == null) break;
          launchedPid = child.Id;
          continue;
        }

        if (action == "wait") {
          Thread.Sleep(100);
          continue;
        }

        if (action == "leave") {
          return;
        }

        break;
      }

      ShellOpen(url);
      try {
        MessageBox.Show(
          UiText.T("Elsaro could not show its window. It opened in your default browser instead."),
          "Elsaro",
          MessageBoxButtons.OK,
          MessageBoxIcon.Asterisk);
      } catch {}
    }

    static void LockSessions(string url) {
      try {
        Uri uri = new Uri(url);
        string lockUrl = uri.GetLeftPart(UriPartial.Authority) + "/api/desktop/lock";
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(lockUrl);
        request.Method = "POST";
        request.Timeout = 2000;
        request.ReadWriteTimeout = 2000;
        // An empty WebProxy keeps the loopback request off any system proxy.
        request.Proxy = new WebProxy();
        request.ContentLength = 0;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
        }
      } catch {}
    }

    /// <summary>
    /// Decision order: a titled window always wins; launch happens at most once and only when no
    /// untitled candidate exists; then poll until TitleWaitMs, after which an untitled window is
    /// left alone and no window at all means fallback.
    /// </summary>
    static string NextAction(bool titled, bool chrome, bool launched,
                             long elapsedMs) {
      if (titled) return "focus";
      if (!launched && !chrome) return "launch";
      if (elapsedMs < TitleWaitMs) return "wait";
      // An untitled window after the wait is still treated as Edge's, so the default browser is
      // not opened on top of it.
      if (chrome) return "leave";
      return "fallback";
    }

    static void Remember(string root, IntPtr hwnd) {
      uint pid = AppHost.WindowProcessId(hwnd);
      // Records the pid owning the window, which may differ from the launched pid; write failures
      // are ignored.
      try { File.WriteAllText(Path.Combine(root, "app-window.pid"), pid.ToString()); }
      catch {}
    }

    static Process Launch(string host, string url, string profile) {
      ProcessStartInfo psi = new ProcessStartInfo();
      psi.FileName = host;
      psi.Arguments = "--app=" + SplashPoll.QuoteArg(url) +
                      " --user-data-dir=" + SplashPoll.QuoteArg(profile) +
                      " --new-window --window-position=80,80 --window-size=1280,800" +
                      " --no-first-run --no-default-browser-check --disable-sync";
      psi.UseShellExecute = false;
      try { return Process.Start(psi); } catch { return null; }
    }

    static void ShellOpen(string url) {
      try { Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = url }); }
      catch {}
    }

    static void Identify(IntPtr hwnd, string elsaroExe) {
      try {
        // Show then restore so a hidden or minimized window comes back at its normal size before
        // being focused.
        ShowWindow(hwnd, SwShow);
        ShowWindow(hwnd, SwRestore);
        SetForegroundWindow(hwnd);
        ShellIdentity.SetWindowRelaunch(hwnd, elsaroExe);
        // The icon is loaded once and kept in a static field because the window uses its handle
        // after this call returns.
        if (heldIcon == null) {
          string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    "assets", "elsaro.ico");
          if (File.Exists(ico)) heldIcon = new Icon(ico);
        }
        if (heldIcon != null) {
          SendMessage(hwnd, 0x80, new IntPtr(1), heldIcon.Handle); // ICON_BIG
          SendMessage(hwnd, 0x80, IntPtr.Zero, heldIcon.Handle);   // ICON_SMALL
        }
      } catch {}
    }
  }
}
