using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Dalvotor.Print;

internal static class Program
{
    // Windows Forms and System.Drawing come from Debian's Mono; they must not meet the framework's System.Drawing facade,
    // so the program runs in a load context of its own and Main names no Drawing or WinForms type.
    [STAThread]
    private static int Main(string[] args)
    {
        // Set first, before anything in the load context touches Windows Forms.
        Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
        var context = new MonoContext(AppContext.BaseDirectory);
        // While the scope lives, reflection-driven loads inside Run resolve through MonoContext
        // rather than the default context.
        using var scope = context.EnterContextualReflection();
        // Loads this same assembly a second time into MonoContext. Its references to Drawing and
        // WinForms then bind to Mono's copies, not the framework facade.
        var program = context.LoadFromAssemblyPath(typeof(Program).Assembly.Location).GetType(typeof(Program).FullName!)!;
        // Run is private, so it is found by name. Its boxed exit code is unboxed, and its
        // exceptions arrive wrapped in TargetInvocationException.
        return (int)program.GetMethod(nameof(Run), BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;
    }

    /// <summary>
    /// WinForms and System.Drawing come from Mono's 4.5 directory, and the other app assemblies
    /// from the app directory. Returning null leaves resolution to the default context.
    /// </summary>
    private sealed class MonoContext(string app) : AssemblyLoadContext("Dalvotor.Print")
    {
        protected override Assembly? Load(AssemblyName name)
        {
            string mono = $"/usr/lib/mono/4.5/{name.Name}.dll", local = Path.Combine(app, name.Name + ".dll");
            if (name.Name is "System.Windows.Forms" or "System.Drawing")
            {
                var assembly = LoadFromAssemblyPath(mono);
                // Mono's assemblies import Windows-style library names, which are mapped here to
                // Linux sonames. IntPtr.Zero falls back to normal probing.
                NativeLibrary.SetDllImportResolver(assembly, (library, _, _) => library switch
                {
                    "gdiplus" or "gdiplus.dll" or "libgdiplus" => NativeLibrary.Load("libgdiplus.so.0"),
                    "libcups" => NativeLibrary.Load("libcups.so.2"),
                    _ => IntPtr.Zero
                });
                return assembly;
            }
            return File.Exists(local) ? LoadFromAssemblyPath(local) : null;
        }
    }

    private static int Run(string[] args)
    {
        // Returns the value after a flag, or null when the flag is absent or is the last argument.
        string Option(string name) => Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (args.Contains("--state-lease-fixture"))
            return LocalStateTests.RunFixture(Option("--state-lease-fixture"), args[Array.IndexOf(args, "--state-lease-fixture") + 2]);
        if (args.Contains("--self-test")) return SelfTest();
        if (Option("--ui-performance") is string performance) return UiPerformance.Run(performance);
        // The diagnostic flags are exclusive; when several are given, the first match in this
        // order wins.
        Func<string[], Task<object>> diagnostic = args.Contains("--pairing-flow-test") ? PairingDiagnostic.Run
            : args.Contains("--private-bridge-test") ? PrivateBridgeDiagnostic.Run
            : args.Contains("--private-phone-test") ? PrivatePhoneDiagnostic.Run
            : args.Contains("--ui-preview") ? _ => Task.FromResult(Preview(Option("--ui-preview")))
            : null;
        // Every diagnostic needs --report FILE; without it this throws before anything runs.
        if (diagnostic != null) return Report(Option("--report") ?? throw new ArgumentException("--report FILE"), () => diagnostic(args));

        string origin = Option("--origin"), directory = Option("--data") ?? Product.DefaultDataDirectory;
        if (origin != null) origin = Api.ValidateOrigin(origin, true) is { IsLoopback: true } loopback ? loopback.ToString().TrimEnd('/') : throw new ArgumentException("--origin takes only a loopback address.");
        try
        {
            // The lease is taken before Storage opens the directory. A second instance on the same
            // directory gets LocalStateInUseException and exits with 2. The lease is held until
            // the window closes.
            using var lease = LocalStateLease.Agent(directory);
            var storage = new Storage(directory, origin != null);
            var settings = storage.LoadSettings();
            // Once isolated test mode is stored, a later --origin is not written over the saved
            // origin.
            if (origin != null && !settings.IsolatedTestMode)
            {
                settings.Origin = origin;
                settings.IsolatedTestMode = true;
                storage.SaveSettings(settings);
            }
            // The language must be set before any UI text is built.
            UiText.Configure(settings.Language);
            using var agent = new Agent(storage, settings);
            Application.EnableVisualStyles();
            Application.Run(new MainForm(storage, settings, agent, args.Contains("--minimized")));
            return 0;
        }
        catch (LocalStateInUseException error)
        {
            Console.Error.WriteLine(error.Message);
            return 2;
        }
    }

    // The main window's preview captures, on synthetic isolated state: no network, no registry, no real phone.
    private static object Preview(string screenshot)
    {
        // A fresh directory per run, so the preview never sees or alters real state.
        string directory = Path.Combine(Path.GetTempPath(), "dalvotor-ui-preview-" + Guid.NewGuid().ToString("N"));
        var settings = new Settings { IsolatedTestMode = true, DeviceToken = "synthetic-ui-only", DeviceId = "synthetic-device" };
        var storage = new Storage(directory, true);
        using var agent = new Agent(storage, settings, null, false);
        agent.ConfigureDiagnosticSnapshot(false);
        using var form = new MainForm(storage, settings, agent, false, true);
        // Pumps pending messages so layout is current before capturing. An
        // InvalidOperationException becomes ok=false for that capture instead of failing the whole
        // preview.
        object Capture(Func<object> capture)
        {
            Application.DoEvents();
            try { return capture(); }
            catch (InvalidOperationException error) { return new { ok = false, error = error.Message }; }
        }
        form.Show();
        form.ConfigurePreview(true);
        var qr = Capture(form.CaptureDiagnosticQrExpiry);
        form.ConfigureDiagnosticViewport(true, 144);
        form.NavigateDiagnosticActivity();
        var dpi = Capture(form.CaptureDiagnosticDpi);
        form.NavigateDiagnosticSettings();
        return new { qr, dpi, settings = Capture(() => form.CaptureSettingsDiagnostic(screenshot)) };
    }

    /// <summary>
    /// The report file is always written. A thrown diagnostic is recorded with its type name and
    /// message, and the exit code becomes 1.
    /// </summary>
    private static int Report(string path, Func<Task<object>> run)
    {
        int code = 0;
        object result;
        // Main is synchronous, so the diagnostic task is blocked on here.
        try { result = run().GetAwaiter().GetResult(); }
        catch (Exception error) { result = new { passed = false, error = error.GetType().Name, message = error.Message }; code = 1; }
        File.WriteAllText(path, JsonSerializer.Serialize(result, Product.Json));
        return code;
    }

    private static int SelfTest()
    {
        // Fixed to "ro" so text assertions do not depend on the machine's language.
        UiText.Configure("ro");
        int passed = 0, failed = 0;
        void Assert(bool ok, string name)
        {
            if (ok) passed++;
            else { failed++; Console.WriteLine("FAILED " + name); }
        }
        string root = Path.Combine(Path.GetTempPath(), "dalvotor-self-test-" + Guid.NewGuid().ToString("N"));
        string TestDirectory(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        // A throwing test group counts as one failure, and the remaining groups still run.
        void Test(string name, Func<Task> test)
        {
            SynchronizationContext.SetSynchronizationContext(null); // no WinForms context: the tests block on their own tasks
            try { test().GetAwaiter().GetResult(); }
            catch (Exception error) { Assert(false, $"{name}: {error.GetType().Name}: {error.Message}"); }
        }
        Test("UxTests", () => UxTests.Run(TestDirectory("ux"), Assert));
        Test("PrivateTests", () => { PrivateTests.Run(TestDirectory("private"), Assert); return Task.CompletedTask; });
        Test("SettingsTests", () => { SettingsTests.Run(TestDirectory("settings"), Assert); return Task.CompletedTask; });
        Test("LocalStateTests", () => LocalStateTests.Run(TestDirectory("state"), Assert));
        Test("LocalizationTests", () => { LocalizationTests.Run(TestDirectory("localization"), Assert); return Task.CompletedTask; });
        Test("LanTests", () => { LanTests.Run(Assert); return Task.CompletedTask; });
        Test("PrintTests", () => PrintTests.Run(TestDirectory("print"), Assert));
        Test("BufferedTests", () => BufferedTests.Run(TestDirectory("buffered"), Assert));
        Test("LegalPreviewDialog", () => { LegalPreviewDialog.RunSelfTests(Assert); return Task.CompletedTask; });
        Test("UpdateDrain", async () => { foreach (string check in await Agent.UpdateDrainSelfTest()) Assert(true, check); });
        // Cleanup is best effort; an IOException while deleting is ignored.
        try { Directory.Delete(root, true); } catch (IOException) { }
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }
}
