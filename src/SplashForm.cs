using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Elsaro.Launch {
  // The primary instance's main form: shows the runtime's progress while it starts, offers Retry
  // and Quit when it fails, then hides and hands over to the tray and the app window. It stays
  // the message loop's form, so Elsaro ends when the tray quits.
  internal sealed class SplashForm : Form {
    const string SettingsLocked = "Settings file is locked, retrying...";
    readonly string root = SplashPoll.DataRoot();
    readonly Label status = new Label();
    readonly Button retry = new Button();
    readonly Button quit = new Button();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    SplashPoll poll;
    TrayHost tray;

    internal SplashForm(EventWaitHandle activateEvent) {
      Text = UiText.T("Starting Elsaro");
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(440, 150);
      status.SetBounds(16, 16, 408, 84);
      retry.SetBounds(232, 110, 92, 28);
      quit.SetBounds(332, 110, 92, 28);
      retry.Text = UiText.T("Retry");
      quit.Text = UiText.T("Quit");
      retry.Click += delegate { Begin(); };
      quit.Click += delegate {
        poll.Stop();
        Application.Exit();
      };
      Controls.AddRange(new Control[] { status, retry, quit });
      timer.Interval = 200;
      timer.Tick += delegate { Poll(); };
      ShellIdentity.BuildJumpList(Application.ExecutablePath);
      // A Safe Close made while Elsaro was not running must not end this start.
      try { File.Delete(Path.Combine(root, "quit.request")); } catch {}
      // A later launch signals the event; the callback runs on the thread pool.
      ThreadPool.RegisterWaitForSingleObject(activateEvent, delegate {
        try { Invoke((MethodInvoker)Raise); } catch {}
      }, null, -1, false);
      Begin();
    }

    void Begin() {
      if (poll != null) poll.Stop();
      retry.Visible = false;
      quit.Visible = false;
      poll = new SplashPoll();
      status.Text = UiText.T(poll.Status);
      string failure = poll.Start();
      if (failure != null) { Fail(failure); return; }
      timer.Start();
    }

    void Poll() {
      string next = poll.Next();
      if (next == "ready") {
        timer.Stop();
        Hide();
        tray = new TrayHost(poll.Process, poll.Url, root, Application.ExecutablePath);
        AppWindow.Open(poll.Url, root, Application.ExecutablePath);
      } else if (next == "exited") {
        Fail("Elsaro failed to start: the start process exited before Elsaro was ready. See " + poll.Log);
      } else if (next == "stalled") {
        Fail("Elsaro failed to start: it stopped making progress (" + poll.Status +
             "). Choose Retry to start again. See " + poll.Log);
      } else if (next == "late") {
        Fail("Elsaro failed to start: it did not become ready (" + poll.Status +
             "). Choose Retry to start again. See " + poll.Log);
      } else {
        status.Text = UiText.T(poll.Status);
      }
    }

    void Fail(string english) {
      timer.Stop();
      status.Text = poll.Status == SettingsLocked ?
        UiText.T("Elsaro can't read its settings file right now. Another program (often antivirus or a sync app) may be holding it.") :
        UiText.Message(english);
      retry.Visible = true;
      quit.Visible = true;
    }

    // Before ready the splash comes forward; after it, the app window does.
    void Raise() {
      if (tray == null) {
        Show();
        Activate();
      } else {
        AppWindow.FocusOnly(root, Application.ExecutablePath);
      }
    }
  }
}
