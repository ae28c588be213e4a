using System.IO;
using Xunit;

namespace Elsaro.Launch.Tests {
  public class StartTests {
    [Fact]
    public void RuntimeStartsAndReportsReadyAtTheUrlItPrinted() {
      Layout.Root();
      SplashPoll poll = new SplashPoll();
      Assert.Null(poll.Start());
      try {
        Layout.WaitReady(poll);
        Assert.StartsWith("http://127.0.0.1:", poll.Url);
        Assert.Contains("ready " + poll.Url, File.ReadAllText(poll.Log));
        Assert.Equal("Opening your data...", poll.Status);
      } finally { poll.Stop(); }
    }

    [Fact]
    public void QuoteArgKeepsEachArgumentWhole() {
      Assert.Equal("plain", SplashPoll.QuoteArg("plain"));
      Assert.Equal("\"a b\"", SplashPoll.QuoteArg("a b"));
      Assert.Equal("\"say \\\"hi\\\"\"", SplashPoll.QuoteArg("say \"hi\""));
      Assert.Equal("\"C:\\Program Files\\\\\"", SplashPoll.QuoteArg("C:\\Program Files\\"));
      Assert.Equal("\"a\\\\\\\"b\"", SplashPoll.QuoteArg("a\\\"b"));
      Assert.Equal("\"\"", SplashPoll.QuoteArg(""));
    }

    [Fact]
    public void DecideReadyThenExitThenLimits() {
      long stall = SplashPoll.StallLimitMs;
      long late = SplashPoll.ReadyLimitMs;
      Assert.Equal("ready", SplashPoll.Decide(true, true, stall, late));
      Assert.Equal("exited", SplashPoll.Decide(false, true, 0, 0));
      Assert.Equal("stalled", SplashPoll.Decide(false, false, stall, stall));
      Assert.Equal("late", SplashPoll.Decide(false, false, 0, late));
      Assert.Equal("wait", SplashPoll.Decide(false, false, stall - 1, late - 1));
    }

    [Fact]
    public void FailureTextTurnsWhollySpanish() {
      UiText.Init(new string[] { "--ui-language", "es" });
      try {
        Assert.Equal(
          "Elsaro no pudo iniciarse: dejó de avanzar (Actualizando la base de datos (solo esta vez)...). " +
          "Elige Reintentar para volver a empezar. Revisa C:\\data\\runtime.log",
          UiText.Message("Elsaro failed to start: it stopped making progress (Updating database (one time)...). " +
                         "Choose Retry to start again. See C:\\data\\runtime.log"));
        Assert.Equal(
          "Elsaro no pudo iniciarse: el proceso de inicio terminó antes de que Elsaro estuviera listo. Revisa x.log",
          UiText.Message("Elsaro failed to start: the start process exited before Elsaro was ready. See x.log"));
      } finally { UiText.Init(new string[] { "--ui-language", "en" }); }
    }
  }
}
