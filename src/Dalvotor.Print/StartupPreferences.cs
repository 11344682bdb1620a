/*
 * Saves the device name and the start-with-Windows choice as one unit, so a failure part-way
 * through leaves neither changed. The settings object, the storage and an IStartupPreferences
 * provider are passed into SettingsPreferences.Save. Save takes a snapshot of the startup
 * registration before it changes anything. If any step fails, it restores the in-memory fields and
 * that snapshot. The Windows provider reads and writes the per-user Run registry key. The
 * in-memory and test providers only keep a flag, and the built-in self-tests run every save and
 * rollback path against them.
 */
using Microsoft.Win32;

namespace Dalvotor.Print;

#pragma warning disable CA1416
/// <summary>
/// Keeps the value kind with the raw data, so Restore writes back the same registry type that was
/// read.
/// </summary>
internal sealed record StartupValue(object Value, RegistryValueKind Kind);

/// <summary>
/// Current holds the "TALRIRA Print" value and Legacy holds the "DALVOTOR Print" value; null means
/// that value was absent.
/// </summary>
internal sealed record StartupSnapshot(StartupValue? Current, StartupValue? Legacy);

internal sealed class WindowsStartupPreferences : IStartupPreferences
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Reports true if MainForm.IsOwnStartupCommand accepts either of the two names, so a leftover
    /// legacy entry still counts as enabled.
    /// </summary>
    public bool Enabled
    {
        get
        {
            var snapshot = Capture();
            return MainForm.IsOwnStartupCommand(snapshot.Current?.Value)
                || MainForm.IsOwnStartupCommand(snapshot.Legacy?.Value);
        }
    }

    public StartupSnapshot Capture()
    {
        // OpenSubKey returns null when the Run key does not exist, so Read gives null for both
        // names.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        StartupValue? Read(string name)
        {
            // DoNotExpandEnvironmentNames keeps expandable strings unexpanded, so a restore writes
            // back the exact stored text.
            var value = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return value is null ? null : new(value, key!.GetValueKind(name));
        }

        return new(Read("TALRIRA Print"), Read("DALVOTOR Print"));
    }

    /// <summary>
    /// Enabling writes the quoted process path plus --minimized. Disabling removes the current name
    /// only when the command is ours, and leaves entries from other programs alone.
    /// </summary>
    public void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue("TALRIRA Print", $"\"{Environment.ProcessPath}\" --minimized");
        else if (MainForm.IsOwnStartupCommand(key.GetValue("TALRIRA Print"))) key.DeleteValue("TALRIRA Print", false);
        // The legacy entry is removed on both branches whenever it is ours, so only the current
        // name is left in use.
        if (MainForm.IsOwnStartupCommand(key.GetValue("DALVOTOR Print"))) key.DeleteValue("DALVOTOR Print", false);
    }

    public void Restore(StartupSnapshot snapshot)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // A null snapshot entry deletes the name, and deleting a missing value does not throw,
        // which returns the key to its captured state.
        void Write(string name, StartupValue? value)
        {
            if (value is null) key.DeleteValue(name, false);
            else key.SetValue(name, value.Value, value.Kind);
        }

        Write("TALRIRA Print", snapshot.Current);
        Write("DALVOTOR Print", snapshot.Legacy);
    }
}
#pragma warning restore CA1416

internal sealed class MemoryStartupPreferences : IStartupPreferences
{
    public MemoryStartupPreferences(bool enabled) => Enabled = enabled;

    public bool Enabled { get; private set; }

    /// <summary>
    /// Capture puts a fixed DWord true into the snapshot only to mark presence, because Restore
    /// checks just whether Current is null.
    /// </summary>
    public StartupSnapshot Capture() => new(
        Enabled ? new StartupValue(true, RegistryValueKind.DWord) : null,
        null);

    public void Apply(bool enabled) => Enabled = enabled;

    public void Restore(StartupSnapshot snapshot) => Enabled = snapshot.Current is not null;
}

internal static class SettingsPreferences
{
    /// <summary>
    /// Checks the name and the rename rule before taking any snapshot, so a rejected call touches
    /// neither the registry nor the settings.
    /// </summary>
    internal static void Save(
        Settings settings,
        Storage storage,
        string name,
        bool startup,
        bool canRename,
        IStartupPreferences registration)
    {
        // The lock on settings keeps a concurrent Save from mixing its changes and rollback with
        // this one.
        lock (settings)
        {
            name = name.Trim();
            if (name.Length is < 1 or > 100) throw new ArgumentException(UiText.Get("S180"));
            // A different name is rejected when canRename is false or a DeviceToken is set.
            // Passing the unchanged name with canRename false is still allowed, which lets only
            // startup change.
            if (name != settings.DeviceName && (!canRename || !string.IsNullOrEmpty(settings.DeviceToken)))
                throw new InvalidOperationException(UiText.Get("S181"));
            var oldStartup = registration.Capture();
            var oldName = settings.DeviceName;
            var oldStart = settings.StartWithWindows;
            try
            {
                // The startup registration is applied before the file save, so a registry failure
                // never leaves a saved file with a startup state it did not reach.
                registration.Apply(startup);
                settings.DeviceName = name;
                settings.StartWithWindows = startup;
                storage.SaveSettings(settings);
            }
            catch (Exception original)
            {
                settings.DeviceName = oldName;
                settings.StartWithWindows = oldStart;
                // If Restore also fails, the original error and the rollback error are both
                // wrapped in the S281 message. Otherwise the bare throw rethrows the original
                // exception with its stack unchanged.
                try { registration.Restore(oldStartup); }
                catch (Exception rollback) { throw new InvalidOperationException(UiText.Get("S281"), new AggregateException(original, rollback)); }
                throw;
            }
        }
    }
}

internal static class SettingsTests
{
    internal static void Run(string directory, Action<bool, string> assert)
    {
        var storage = new Storage(Path.Combine(directory, "settings-preferences"), true);
        var settings = new Settings { IsolatedTestMode = true, DeviceName = "Calculator demonstrativ" };
        var startup = new TestStartup();
        storage.SaveSettings(settings);
        SettingsPreferences.Save(settings, storage, "  Birou  ", true, true, startup);
        assert(settings.DeviceName == "Birou" && storage.LoadSettings().DeviceName == "Birou"
            && startup.Enabled && storage.LoadSettings().StartWithWindows,
            "settings_preferences_save_name_and_startup_durably");

        var invalid = false;
        // "  " trims to length 0, so the ArgumentException happens before Capture and startup
        // stays enabled.
        try { SettingsPreferences.Save(settings, storage, "  ", false, true, startup); }
        catch (ArgumentException) { invalid = true; }
        assert(invalid && startup.Enabled && settings.DeviceName == "Birou",
            "settings_invalid_name_does_not_change_startup_or_preferences");

        settings.DeviceToken = "synthetic-paired";
        var pairedRename = false;
        try { SettingsPreferences.Save(settings, storage, "Other", false, true, startup); }
        catch (InvalidOperationException) { pairedRename = true; }
        assert(pairedRename && settings.DeviceName == "Birou" && startup.Enabled,
            "settings_paired_name_cannot_be_changed_even_with_stale_editable_ui");
        // Unchanged name "Birou" with canRename false passes the rename check even though the
        // device is paired, and it switches startup off.
        SettingsPreferences.Save(settings, storage, "Birou", false, false, startup);
        assert(!startup.Enabled && settings.DeviceToken == "synthetic-paired"
            && storage.LoadSettings().DeviceToken == "synthetic-paired",
            "settings_paired_phone_identity_preserved_when_changing_startup");

        settings.DeviceToken = null;
        storage.SaveSettings(settings);
        var lockedSave = false;
        using (var locked = new FileStream(Path.Combine(storage.DirectoryPath, "settings.dpapi"),
            FileMode.Open, FileAccess.Read, FileShare.None))
        {
            try { SettingsPreferences.Save(settings, storage, "Unsaved", true, true, startup); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { lockedSave = true; }
        }
        assert(lockedSave && settings.DeviceName == "Birou" && !settings.StartWithWindows
            && !startup.Enabled && storage.LoadSettings().DeviceName == "Birou",
            "settings_locked_storage_rolls_back_live_preferences_and_startup");

        startup.FailAfterWrite = true;
        var startupFailure = false;
        // FailAfterWrite makes Apply set Enabled to true and then throw. Restore returns it to
        // false before the storage save is ever reached.
        try { SettingsPreferences.Save(settings, storage, "Unsaved", true, true, startup); }
        catch (UnauthorizedAccessException) { startupFailure = true; }
        assert(startupFailure && !startup.Enabled && settings.DeviceName == "Birou"
            && storage.LoadSettings().DeviceName == "Birou",
            "settings_startup_failure_rolls_back_without_saving_preferences");
        // FailAfterWrite is still set, so Apply fails and then Restore fails too. The test expects
        // the S281 text to contain the checked phrase.
        startup.FailRestore = true;
        var unrecoverableStartupFailure = false;
        try { SettingsPreferences.Save(settings, storage, "Unsaved", true, true, startup); }
        catch (InvalidOperationException ex)
        {
            unrecoverableStartupFailure = ex.Message.Contains("Verifică pornirea automată", StringComparison.Ordinal);
        }
        assert(unrecoverableStartupFailure && settings.DeviceName == "Birou",
            "settings_failed_startup_rollback_requires_explicit_review_without_false_success");

        // Capture on true, then Apply(false), then Restore brings Enabled back to true with no
        // registry access.
        var preview = new MemoryStartupPreferences(true);
        var snapshot = preview.Capture();
        preview.Apply(false);
        preview.Restore(snapshot);
        assert(preview.Enabled,
            "settings_preview_startup_provider_is_isolated_in_memory");
    }

    private sealed class TestStartup : IStartupPreferences
    {
        public bool Enabled { get; private set; }
        /// <summary>
        /// Fails only after Enabled has already changed, so rollback has a real change to undo.
        /// </summary>
        public bool FailAfterWrite;
        public bool FailRestore;
        public StartupSnapshot Capture() => new(Enabled ? new StartupValue(true, RegistryValueKind.DWord) : null, null);
        public void Apply(bool enabled)
        {
            Enabled = enabled;
            if (FailAfterWrite) throw new UnauthorizedAccessException("Synthetic startup failure");
        }
        public void Restore(StartupSnapshot snapshot)
        {
            if (FailRestore) throw new IOException("Synthetic rollback failure");
            Enabled = snapshot.Current is not null;
        }
    }
}
