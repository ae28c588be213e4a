using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Elsaro.Launch {
  // Starts the bundled runtime for the splash and judges its progress from what it prints, one
  // line each: "status <text>" is a step, "ready <url>" says it serves Elsaro at that URL.
  internal sealed class SplashPoll {
    // Generous on purpose: a one-time database update is one long step.
    internal const int StallLimitMs = 10 * 60 * 1000;
    internal const int ReadyLimitMs = 30 * 60 * 1000;

    internal Process Process;
    internal readonly string Log = Path.Combine(DataRoot(), "runtime.log");
    internal volatile string Status = "Starting Elsaro...";
    internal volatile string Url;
    DateTime started;
    DateTime lastStatus;

    internal static string DataRoot() {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          "Elsaro");
    }

    // Null once the runtime runs; else the English failure for the splash to show.
    internal string Start() {
      string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
      string node = Path.Combine(installDir, "runtime", "node.exe");
      string boot = Path.Combine(installDir, "boot", "boot.mjs");
      if (!File.Exists(node)) return "Elsaro could not find its bundled Node runtime at " + node;
      if (!File.Exists(boot)) return "Elsaro could not find its startup program at " + boot;
      try { Directory.CreateDirectory(DataRoot()); } catch {}
      ProcessStartInfo psi = new ProcessStartInfo();
      psi.FileName = node;
      psi.Arguments = QuoteArg(boot) + " --install-dir " + QuoteArg(installDir);
      psi.WorkingDirectory = installDir;
      psi.UseShellExecute = false;
      psi.CreateNoWindow = true;
      psi.RedirectStandardOutput = true;
      psi.RedirectStandardError = true;
      psi.StandardOutputEncoding = Encoding.UTF8;
      psi.StandardErrorEncoding = Encoding.UTF8;
      // Kept open: the tray closes it to ask the runtime to save and exit.
      psi.RedirectStandardInput = true;
      psi.EnvironmentVariables[UiText.LanguageEnv] = UiText.Code;
      Process = new Process();
      Process.StartInfo = psi;
      Process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { OnLine(e.Data, true); };
      Process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { OnLine(e.Data, false); };
      started = lastStatus = DateTime.UtcNow;
      try {
        Process.Start();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
      } catch {
        return "Elsaro failed to start: the runtime did not start. See " + Log;
      }
      return null;
    }

    void OnLine(string line, bool output) {
      if (line == null) return;
      lock (this) {
        try { File.AppendAllText(Log, line + Environment.NewLine); } catch {}
        if (!output) return;
        if (line.StartsWith("status ", StringComparison.Ordinal)) {
          Status = line.Substring(7);
          lastStatus = DateTime.UtcNow;
        } else if (line.StartsWith("ready ", StringComparison.Ordinal)) {
          Url = line.Substring(6).Trim();
        }
      }
    }

    internal string Next() {
      lock (this) {
        DateTime now = DateTime.UtcNow;
        return Decide(Url != null, Process.HasExited, (long)(now - lastStatus).TotalMilliseconds,
                      (long)(now - started).TotalMilliseconds);
      }
    }

    // Ready wins; a runtime that has ended can no longer become ready; then the two limits.
    internal static string Decide(bool ready, bool exited, long sinceStatusMs, long elapsedMs) {
      if (ready) return "ready";
      if (exited) return "exited";
      if (sinceStatusMs >= StallLimitMs) return "stalled";
      if (elapsedMs >= ReadyLimitMs) return "late";
      return "wait";
    }

    internal void Stop() {
      try { if (!Process.HasExited) Process.Kill(); } catch {}
    }

    // One argument for a Windows command line, read back unchanged by CommandLineToArgvW:
    // backslashes double only before a quote, escaped or closing.
    internal static string QuoteArg(string arg) {
      if (arg == null) arg = "";
      if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return arg;
      StringBuilder quoted = new StringBuilder("\"");
      int slashes = 0;
      foreach (char c in arg) {
        if (c == '\\') { slashes++; continue; }
        quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
        quoted.Append(c);
        slashes = 0;
      }
      quoted.Append('\\', slashes * 2).Append('"');
      return quoted.ToString();
    }
  }
}
