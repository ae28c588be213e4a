using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Elsaro.Launch.Tests {
  public class TrayTests {
    [Fact]
    public void SafeCloseQuitsTheTrayAndStopsTheRuntime() {
      string root = Layout.Root();
      SplashPoll poll = new SplashPoll();
      Assert.Null(poll.Start());
      try {
        Layout.WaitReady(poll);
        Thread tray = new Thread(delegate() {
          new TrayHost(poll.Process, poll.Url, root, "Elsaro.exe");
          Application.Run();
        });
        tray.SetApartmentState(ApartmentState.STA);
        tray.Start();
        Layout.RunElsaro("--safe-close", "");
        Assert.True(tray.Join(30000));
        Assert.True(poll.Process.WaitForExit(5000));
        poll.Process.WaitForExit();
        Assert.Equal(0, poll.Process.ExitCode);
        Assert.EndsWith("stopped", File.ReadAllText(poll.Log).Trim());
        Assert.False(File.Exists(Path.Combine(root, "quit.request")));
      } finally { poll.Stop(); }
    }

    [Fact]
    public void QuitRequestRefusedWhileAnotherHoldsIt() {
      string path = Path.Combine(Layout.Root(), "held.request");
      using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
        Assert.Throws<IOException>(delegate { TrayHost.WriteQuitRequest(path); });
      }
      TrayHost.WriteQuitRequest(path);
    }
  }
}
