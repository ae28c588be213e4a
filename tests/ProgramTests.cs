using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Elsaro.Launch.Tests {
  public class ProgramTests {
    [Fact]
    public void SecondLaunchSignalsTheRunningCopyAndExits() {
      // This thread plays the running copy: it holds the single-instance mutex.
      using (Mutex primary = new Mutex(true, @"Local\Elsaro.Desktop.SingleInstance"))
      using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset,
                                                            @"Local\Elsaro.Desktop.Activate")) {
        Thread second = new Thread(delegate() {
          typeof(UiText).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        });
        second.Start();
        Assert.True(second.Join(10000));
        Assert.True(activate.WaitOne(0));
        primary.ReleaseMutex();
      }
    }

    [Fact]
    public void ResetOwnerPasswordReachesTheRuntimeInTheChosenLanguage() {
      string output = Layout.RunElsaro("--reset-owner-password --ui-language es", "s3cret\n");
      Assert.Contains("Nueva contraseña del propietario", output);
      string stored = File.ReadAllText(Path.Combine(Layout.Root(), "owner-password.json"));
      Assert.Contains("\"hash\"", stored);
      Assert.DoesNotContain("s3cret", stored);
    }

    [Fact]
    public void ForcedLanguageFromArgumentOrVariable() {
      try {
        UiText.Init(new string[] { "--ui-language", "es" });
        Assert.Equal("es", UiText.Code);
        Assert.Equal("Salir", UiText.T("Quit"));
        Environment.SetEnvironmentVariable(UiText.LanguageEnv, "es");
        UiText.Init(new string[0]);
        Assert.Equal("Salir", UiText.T("Quit"));
        UiText.Init(new string[] { "--ui-language", "en" });
        Assert.Equal("en", UiText.Code);
        Assert.Equal("Quit", UiText.T("Quit"));
      } finally {
        Environment.SetEnvironmentVariable(UiText.LanguageEnv, null);
        UiText.Init(new string[] { "--ui-language", "en" });
      }
    }
  }
}
