using System;
using System.Runtime.InteropServices;

namespace Elsaro.Launch {
  // Localized Elsaro launcher.
  //
  // The desktop shell stays English. Only the launch screen wording changes with
  // language: English by default, or Spanish when forced by ELSARO_UI_LANGUAGE
  // (from the Start Here shortcut) or a --ui-language argument.

  internal static class UiText {
    internal const string LanguageArg = "--ui-language";
    internal const string LanguageEnv = "ELSARO_UI_LANGUAGE";
    private static bool spanish = false;

    internal static bool IsSpanish { get { return spanish; } }
    internal static string Code { get { return spanish ? "es" : "en"; } }

    internal static string T(string english) {
      // Lookup is exact and case-sensitive; text with no entry is shown in English unchanged.
      if (!spanish || english == null) { return english; }
      string translated;
      return Es.TryGetValue(english, out translated) ? translated : english;
    }

    // Translate a startup error message sentence by sentence wherever possible.
    internal static string Message(string english) {
      if (!spanish || english == null) { return english; }
      string output = english;
      // Replacements run in list order, so a longer sentence must come before any fragment it
      // contains; otherwise the fragment is rewritten first and the longer phrase no longer
      // matches.
      foreach (string[] pair in Phrases) {
        output = output.Replace(pair[0], pair[1]);
      }
      return output;
    }

    // A forced language always wins over the system language. Anything that is
    // not explicitly Spanish stays English.
    internal static bool ParseSpanish(string requested, string uiLanguage) {
      // Null becomes empty, so an absent argument falls through to the system language. Matching
      // is a prefix test, so "es", "ES" and "es-MX" all count as Spanish.
      string forced = (requested ?? "").Trim().ToLowerInvariant();
      if (forced.Length > 0) {
        return forced.StartsWith("es", StringComparison.Ordinal);
      }
      // Only an exact two-letter "es" from the system selects Spanish; every other culture stays
      // English.
      return string.Equals(uiLanguage, "es", StringComparison.OrdinalIgnoreCase);
    }

    internal static void Init(string[] args) {
      // Called before anything can show a window. Any failure leaves English,
      // which is always safe.
      try {
        spanish = ParseSpanish(ArgValue(args) ?? Environment.GetEnvironmentVariable(LanguageEnv), DisplayLanguage());
      } catch {
        spanish = false;
      }
    }

    private static string ArgValue(string[] args) {
      if (args != null) {
        // The bound stops one short of the end, so a trailing --ui-language with no value is
        // ignored. The first match wins when the flag repeats.
        for (int index = 0; index + 1 < args.Length; index++) {
          if (string.Equals(args[index], LanguageArg, StringComparison.OrdinalIgnoreCase)) {
            return args[index + 1];
          }
        }
      }
      return null;
    }

    private static string DisplayLanguage() {
      try { return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; }
      catch { return "en"; }
    }

    private static readonly System.Collections.Generic.Dictionary<string, string> Es =
      new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal) {
        { "Opening your data...", "Abriendo tus datos..." },
        { "Saving a backup...", "Guardando una copia de seguridad..." },
        { "Updating database (one time)...", "Actualizando la base de datos (solo esta vez)..." },
        { "Starting Elsaro...", "Iniciando Elsaro..." },
        { "Starting Elsaro", "Iniciando Elsaro" },
        { "Connecting to team database...", "Conectando con la base de datos del equipo..." },
        { "Settings file is locked, retrying...", "El archivo de configuración está bloqueado; reintentando..." },
        {
          "Elsaro can't read its settings file right now. Another program (often antivirus or a sync app) may be holding it.",
          "Elsaro no puede leer su archivo de configuración en este momento. Es posible que otro programa (a menudo un antivirus o una app de sincronización) lo esté usando."
        },
        { "Retry", "Reintentar" },
        { "Quit", "Salir" },
        { "Recovering after Windows restart, this can take a minute", "Recuperando después del reinicio de Windows; puede tardar un minuto" },
        { "Elsaro is saving its database", "Elsaro está guardando su base de datos" },
        { "Open Elsaro", "Abrir Elsaro" },
        { "Quit Elsaro", "Salir de Elsaro" },
        { "Safe Close Elsaro", "Cerrar Elsaro de forma segura" },
        { "Elsaro could not show its window. It opened in your default browser instead.",
          "Elsaro no pudo mostrar su ventana. Se abrió en tu navegador predeterminado." }
      };

    // Longest sentences first so nested fragments do not break exact phrases.
    private static readonly string[][] Phrases = new string[][] {
      new string[] { "Elsaro could not find its bundled Node runtime at ", "Elsaro no encontró su entorno de Node incluido en " },
      new string[] { "Elsaro could not find its startup program at ", "Elsaro no encontró su programa de inicio en " },
      new string[] { "the start process exited before Elsaro was ready", "el proceso de inicio terminó antes de que Elsaro estuviera listo" },
      new string[] { "the runtime did not start", "el entorno de ejecución no se inició" },
      new string[] { "Elsaro failed to start: ", "Elsaro no pudo iniciarse: " },
      new string[] { "it stopped making progress (", "dejó de avanzar (" },
      new string[] { "it did not become ready (", "no terminó de prepararse (" },
      new string[] { "). Choose Retry to start again", "). Elige Reintentar para volver a empezar" },
      new string[] { "Updating database (one time)...", "Actualizando la base de datos (solo esta vez)..." },
      new string[] { "Saving a backup...", "Guardando una copia de seguridad..." },
      new string[] { "Opening your data...", "Abriendo tus datos..." },
      new string[] { "Connecting to team database...", "Conectando con la base de datos del equipo..." },
      new string[] { "Settings file is locked, retrying...", "El archivo de configuración está bloqueado; reintentando..." },
      new string[] { "Starting Elsaro...", "Iniciando Elsaro..." },
      new string[] { "Starting Elsaro", "Iniciando Elsaro" },
      new string[] { ". See ", ". Revisa " }
    };
  }

  internal static class Program {
    private const int SafeCloseWindowWaitMs = 10000;

    // Mutex and event are held for the whole lifetime of the primary instance.
    // They are deliberately never released: the process owns them until exit,
    // and an explicit dispose/close while an event wait is still armed can race
    // the splash's Invoke and crash the primary.
    private static System.Threading.Mutex instanceMutex = null;
    private static System.Threading.EventWaitHandle activateEvent = null;

    // Shortcuts from Windows may pass --ui-language. Normalize it before any
    // splash or error window can be shown.

    [STAThread]
    private static void Main(string[] args) {
      UiText.Init(args);
      // Stamp the process with Elsaro's own identity before any window,
      // taskbar button, browser process, or ordinary shortcut launch appears.
      ShellIdentity.SetProcessId();
      // These flags are checked before the single-instance mutex is taken, so both can run beside
      // a primary that is already running.
      if (HasArg(args, "--safe-close")) {
        string actionRoot = System.IO.Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "Elsaro"
        );
        SafeCloseFromJumpList(actionRoot);
        return;
      }
      if (HasArg(args, "--reset-owner-password")) {
        ResetOwnerPassword();
        return;
      }

      if (!OwnPrimaryInstance()) { return; }

      System.Windows.Forms.Application.EnableVisualStyles();
      System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
      // The activate event is passed in so the primary can respond when a later launch signals it.
      System.Windows.Forms.Application.Run(new SplashForm(activateEvent));
    }

    // Jump List's Safe Close must behave like closing the Elsaro window,
    // including the browser fallback. First ask the native host to close any
    // app window gently (a no-op when the tray is the only presence). The tray
    // host then performs the exact existing tray quit path. A focused window that
    // refuses to close simply leaves the tray host running.
    private static void SafeCloseFromJumpList(string root) {
      try {
        // The window wait is bounded by SafeCloseWindowWaitMs (10 seconds), so a hung window
        // cannot stop the quit request below from being written.
        AppWindow.CloseGracefully(System.IO.Path.Combine(root, "browser"), SafeCloseWindowWaitMs);
      } catch {
        // Safe Close still always ends through Elsaro's normal tray path.
      }
      // Another Elsaro process may deliberately hold the same package-shared
      // tray request file to serialize racing clean closes. Retry briefly before
      // falling back; a real sharing owner still gets the tray's own request.
      string requestPath = System.IO.Path.Combine(root, "quit.request");
      // Up to 5 attempts with 200 ms pauses gives about one second of waiting in all. After the
      // last failure the loop ends without an error.
      for (int attempt = 0; attempt < 5; attempt++) {
        try {
          TrayHost.WriteQuitRequest(requestPath);
        } catch (System.IO.IOException) {
          System.Threading.Thread.Sleep(200);
          continue;
        } catch (System.UnauthorizedAccessException) {
          System.Threading.Thread.Sleep(200);
          continue;
        }
        // Reached only after a successful write; each failure path uses continue instead.
        break;
      }
    }

    // Returns false after signalling the running copy when another instance
    // already owns the single-instance mutex.
    private static bool OwnPrimaryInstance() {
      // Both names sit in the Local namespace, so single-instance control covers the current
      // session only. The event is auto-reset, so each Set releases a single wait.
      instanceMutex = new System.Threading.Mutex(false, @"Local\Elsaro.Desktop.SingleInstance");
      activateEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
        @"Local\Elsaro.Desktop.Activate");
      try {
        // A zero timeout makes this a non-blocking test: true means this process now holds the
        // mutex and is the primary.
        if (instanceMutex.WaitOne(0)) { return true; }
      } catch (System.Threading.AbandonedMutexException) {
        // The previous owner died while holding the mutex, which now passes to this process, so it
        // becomes the primary.
        return true;
      }
      // Wakes the primary so it can bring its window forward. A failure is ignored because this
      // copy exits either way.
      try { activateEvent.Set(); } catch { }
      return false;
    }

    private static bool HasArg(string[] args, string name) {
      if (args != null) {
        for (int index = 0; index < args.Length; index++) {
          if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)) { return true; }
        }
      }
      return false;
    }

    private static void ResetOwnerPassword() {
      // Console tool: show the console window and run the existing prompt.
      string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
      string node = System.IO.Path.Combine(installDir, "runtime", "node.exe");
      string boot = System.IO.Path.Combine(installDir, "boot", "boot.mjs");
      var psi = new System.Diagnostics.ProcessStartInfo();
      psi.FileName = node;
      psi.Arguments = SplashPoll.QuoteArg(boot) + " --install-dir " + SplashPoll.QuoteArg(installDir) + " --reset-owner-password";
      psi.WorkingDirectory = installDir;
      psi.UseShellExecute = false;
      psi.CreateNoWindow = false;
      // Keep the password prompt in the chosen language: the Start Here
      // shortcut exports ELSARO_UI_LANGUAGE, but a re-launched shell does not
      // inherit it, and the disk settings alone do not prove a forced Spanish.
      psi.EnvironmentVariables[UiText.LanguageEnv] = UiText.Code;
      // A missing node.exe or a failed start is swallowed, so this mode exits silently without
      // showing any window.
      try {
        System.Diagnostics.Process process = System.Diagnostics.Process.Start(psi);
        // The launcher blocks until the console prompt ends, so it does not exit while the
        // password reset is still running.
        if (process != null) { process.WaitForExit(); }
      } catch { }
    }
  }

  // ICustomDestinationList (shobjidl.h).
  [ComImport, Guid("6332DEBF-87B5-4670-90C0-5E57B408A49E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface ICustomDestinationList {
    void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string pszAppID);
    /// <summary>
    /// The out slot count is how many destinations the shell will show; ppv comes back as the
    /// interface named by riid.
    /// </summary>
    void BeginList(out uint pcMinSlots, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string pszCategory, [MarshalAs(UnmanagedType.IUnknown)] object poa);
    void AppendKnownCategory(int category);
    void AddUserTasks([MarshalAs(UnmanagedType.IUnknown)] object poa);
    void CommitList();
    void GetRemovedDestinations(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string pszAppID);
    void AbortList();
  }

  // IObjectArray (shobjidl.h): GetCount / GetAt over add-refed COM objects.
  [ComImport, Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IObjectArray {
    void GetCount(out uint count);
    void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
  }

  // IObjectCollection (shobjidl.h): an IObjectArray that can be mutated.
  [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("5632B1A4-E38A-400A-928A-D4CD63230295")]
  internal interface IObjectCollection {
    void GetCount(out uint count);
    void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    void AddObject([MarshalAs(UnmanagedType.IUnknown)] object punk);
    void AddFromArray([MarshalAs(UnmanagedType.IUnknown)] object poa);
    void RemoveObjectAt(uint index);
    void Clear();
  }

  // PROPERTYKEY (propkey.h).
  internal struct PropertyKey {
    public Guid fmtid;
    /// <summary>
    /// Field order fmtid then pid follows the native PROPERTYKEY layout and must not be changed.
    /// </summary>
    public uint pid;
  }
}
