using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Elsaro.Launch {
  // Elsaro's presence once the runtime is ready: a notify icon to open the app window or quit,
  // and a watch for the quit request that Safe Close writes, which takes the same quit path.
  internal sealed class TrayHost {
    const int CloseWindowWaitMs = 10000;
    const int RuntimeExitWaitMs = 60000;
    readonly Process runtime;
    readonly string url;
    readonly string root;
    readonly string elsaroExe;
    readonly NotifyIcon icon = new NotifyIcon();
    readonly Timer watch = new Timer();
    DateTime quitDeadline = DateTime.MaxValue;

    internal TrayHost(Process runtime, string url, string root, string elsaroExe) {
      this.runtime = runtime;
      this.url = url;
      this.root = root;
      this.elsaroExe = elsaroExe;
      try {
        icon.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "elsaro.ico"));
      } catch {}
      icon.Text = "Elsaro";
      icon.ContextMenuStrip = new ContextMenuStrip();
      icon.ContextMenuStrip.Items.Add(UiText.T("Open Elsaro"), null, delegate { Open(); });
      icon.ContextMenuStrip.Items.Add(UiText.T("Quit Elsaro"), null, delegate { Quit(); });
      icon.DoubleClick += delegate { Open(); };
      icon.Visible = true;
      watch.Interval = 500;
      watch.Tick += delegate { Watch(); };
      watch.Start();
    }

    // Held exclusively while written, so a second writer at the same moment gets an IOException.
    internal static void WriteQuitRequest(string path) {
      using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {}
    }

    void Open() {
      AppWindow.Open(url, root, elsaroExe);
    }

    void Watch() {
      if (quitDeadline != DateTime.MaxValue) {
        if (runtime.HasExited || DateTime.UtcNow >= quitDeadline) Exit();
        return;
      }
      string request = Path.Combine(root, "quit.request");
      if (!File.Exists(request)) return;
      try { File.Delete(request); } catch { return; }
      Quit();
    }

    void Quit() {
      if (quitDeadline != DateTime.MaxValue) return;
      // An app window that refuses to close keeps Elsaro running.
      if (!AppWindow.CloseGracefully(Path.Combine(root, "browser"), CloseWindowWaitMs)) return;
      icon.ShowBalloonTip(5000, "Elsaro", UiText.T("Elsaro is saving its database"), ToolTipIcon.Info);
      // The runtime saves and exits when its standard input ends; the watch waits for it.
      try { runtime.StandardInput.Close(); } catch {}
      quitDeadline = DateTime.UtcNow.AddMilliseconds(RuntimeExitWaitMs);
    }

    void Exit() {
      watch.Stop();
      icon.Visible = false;
      icon.Dispose();
      Application.Exit();
    }
  }
}
