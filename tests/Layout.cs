using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share UiText's language and one data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elsaro.Launch.Tests {
  internal static class Layout {
    // Elsaro's data folder for this run, for the tests and the Elsaro.exe they start (Mono reads
    // LocalApplicationData from XDG_DATA_HOME); the stand-ins lie beside the tests' output.
    static Layout() {
      string dir = Path.Combine(Path.GetTempPath(), "elsaro-tests-" + Guid.NewGuid().ToString("N"));
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    internal static string Root() {
      Directory.CreateDirectory(SplashPoll.DataRoot());
      return SplashPoll.DataRoot();
    }

    // Runs Elsaro.exe as a user would, with the given standard input; returns its output.
    internal static string RunElsaro(string args, string input) {
      Root();
      ProcessStartInfo psi = new ProcessStartInfo("mono",
        SplashPoll.QuoteArg(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elsaro.exe")) + " " + args);
      psi.UseShellExecute = false;
      psi.RedirectStandardInput = true;
      psi.RedirectStandardOutput = true;
      using (Process elsaro = Process.Start(psi)) {
        elsaro.StandardInput.Write(input);
        elsaro.StandardInput.Close();
        string output = elsaro.StandardOutput.ReadToEnd();
        Assert.True(elsaro.WaitForExit(30000));
        return output;
      }
    }

    internal static void WaitReady(SplashPoll poll) {
      DateTime until = DateTime.UtcNow.AddSeconds(30);
      while (poll.Next() == "wait" && DateTime.UtcNow < until) System.Threading.Thread.Sleep(100);
      Assert.Equal("ready", poll.Next());
    }
  }
}
