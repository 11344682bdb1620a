/*
 * Runs a scripted series of checks against Storage and LocalStateLease, passing each outcome and a
 * descriptive check name to the caller's assert callback. Run works in-process: it builds
 * settings, journal and private files, then checks that a lease excludes a second holder of the
 * same directory, that opening under a lease leaves the file bytes unchanged, that stale or
 * unloaded writers are rejected, and that two racing writers cannot both succeed. CrossProcess
 * then relaunches the current executable so that RunFixture can hold or replace state from a
 * separate process, with "ready" and "release" marker files coordinating the two sides.
 * ValidFixture gates both the child's work and the final recursive delete. The steps share files
 * on disk, so their order matters.
 */
namespace Dalvotor.Print;

internal static class LocalStateTests
{
    /// <summary>
    /// Fixture directories are named with this prefix followed by a 32-hex-digit GUID; ValidFixture
    /// requires exactly that shape before a child touches the directory or cleanup deletes it.
    /// </summary>
    private const string FixturePrefix = "talrira-state-lease-test-";
    /// <summary>
    /// ValidFixture requires a file with this name inside the directory, as its last check.
    /// </summary>
    private const string FixtureMarker = "synthetic-state-fixture";

    internal static async Task Run(string parent, Action<bool, string> assert)
    {
        var directory = Path.Combine(parent, "local-state-continuity");
        // This instance is kept and reused much later as the stale writer whose save is expected
        // to be refused.
        var first = new Storage(directory, true);
        var settings = new Settings
        {
            DeviceName = "Same computer name",
            DeviceId = "synthetic-old-device",
            DeviceToken = "synthetic-old-token",
            PrivacyRecipientKid = "synthetic-key-marker"
        };
        first.SaveSettings(settings);
        first.SaveJournal(new List<JournalEntry>
        {
            new()
            {
                DeviceId = settings.DeviceId,
                Id = "synthetic-queued-document",
                Status = "claimed"
            }
        });
        first.WritePrivate(new
        {
            Note = "fixture only"
        });
        // Digest reads each file with File.ReadAllBytes, which throws if a file is missing, so all
        // three must exist after the saves above.
        var names = new[] { "settings.dpapi", "journal.dpapi", "private-identity.dpapi" };
        // These SHA-256 snapshots are compared again after both leases are released, to show that
        // reopening under a lease did not rewrite any of the encrypted files.
        var before = names.ToDictionary(name => name, name =>
            Digest(Path.Combine(directory, name)));

        using (LocalStateLease.Agent(directory))
        {
            var reopened = new Storage(directory, true).LoadSettings();
            assert(
                reopened.DeviceId == settings.DeviceId &&
                reopened.PrivacyRecipientKid == settings.PrivacyRecipientKid,
                "state_lease_restart_keeps_device_and_key_identity");
            var duplicateRejected = false;
            try
            {
                // Appending "." spells the same directory differently; the lease is expected to
                // treat it as the same directory and throw. If it does not throw, the using
                // statement disposes the extra lease at once and the flag stays false.
                using var ignored = LocalStateLease.Agent(
                    Path.Combine(directory, "."));
            }
            catch (LocalStateInUseException)
            {
                duplicateRejected = true;
            }
            assert(
                duplicateRejected,
                "state_lease_same_directory_rejects_second_writer");

            var otherDirectory = Path.Combine(
                parent,
                "same-name-independent-installation");
            // A second lease on a different directory is taken while the first is still held, and
            // is expected to succeed even though the device name is identical.
            using (var otherLease = LocalStateLease.Agent(otherDirectory))
            {
                var otherStore = new Storage(otherDirectory, true);
                otherStore.SaveSettings(new Settings
                {
                    DeviceName = settings.DeviceName,
                    DeviceId = "synthetic-unrelated-device"
                });
                assert(
                    otherStore.LoadSettings().DeviceId != reopened.DeviceId,
                    "state_lease_same_display_name_does_not_merge_independent_directories");
            }
        }

        assert(
            names.All(name => Digest(Path.Combine(directory, name)) == before[name]),
            "state_lease_upgrade_open_preserves_encrypted_identity_journal_and_settings_bytes");

        // Reaching the assert at all shows that Agent did not throw, so the earlier release left
        // no hold behind; the condition itself is a constant.
        using (LocalStateLease.Agent(directory))
        {
            assert(true, "state_lease_released_handle_allows_restart");
        }

        // second loads the current file before writing. first last saved before this, so its save
        // is expected to throw LocalStateChangedException and leave the new file's digest
        // unchanged.
        var second = new Storage(directory, true);
        var newer = second.LoadSettings();
        newer.DeviceId = "synthetic-new-device";
        newer.DeviceToken = "synthetic-new-token";
        second.SaveSettings(newer);
        var afterSecondWrite = Digest(Path.Combine(directory, "settings.dpapi"));
        assert(
            RejectStale(() => first.SaveSettings(settings)) &&
            Digest(Path.Combine(directory, "settings.dpapi")) == afterSecondWrite,
            "settings_stale_writer_cannot_restore_old_identity_after_external_replacement");

        // This instance never calls LoadSettings, so overwriting the existing file is expected to
        // be refused.
        var unread = new Storage(directory, true);
        assert(
            RejectStale(() => unread.SaveSettings(new Settings
            {
                DeviceName = settings.DeviceName
            })),
            "settings_existing_file_cannot_be_overwritten_without_loading_it");

        // Two back-to-back saves by the same instance must not trip its own change detection.
        newer.StartWithWindows = true;
        second.SaveSettings(newer);
        newer.StartWithWindows = false;
        second.SaveSettings(newer);
        assert(
            second.LoadSettings().DeviceId == newer.DeviceId,
            "settings_repeated_own_writes_keep_continuity");

        // The file is deleted behind second's back, and its next save is expected to throw rather
        // than recreate the file.
        File.Delete(Path.Combine(directory, "settings.dpapi"));
        assert(
            RejectStale(() => second.SaveSettings(newer)) &&
            !File.Exists(Path.Combine(directory, "settings.dpapi")),
            "settings_external_removal_does_not_silently_recreate_stale_credentials");

        var raceDirectory = Path.Combine(parent, "settings-writer-race");
        // Both stores load before either saves, so both start from the same observed state.
        var leftStore = new Storage(raceDirectory, true);
        var leftSettings = leftStore.LoadSettings();
        var rightStore = new Storage(raceDirectory, true);
        var rightSettings = rightStore.LoadSettings();
        leftSettings.DeviceId = "synthetic-left";
        rightSettings.DeviceId = "synthetic-right";
        // The barrier releases both tasks together so their saves overlap. SignalAndWait returns
        // false after the 5-second timeout, and the task then saves anyway.
        using var start = new Barrier(2);
        var left = Task.Run(() =>
        {
            start.SignalAndWait(TimeSpan.FromSeconds(5));
            try
            {
                leftStore.SaveSettings(leftSettings);
                return true;
            }
            catch (LocalStateChangedException) { return false; }
        });
        var right = Task.Run(() =>
        {
            start.SignalAndWait(TimeSpan.FromSeconds(5));
            try
            {
                rightStore.SaveSettings(rightSettings);
                return true;
            }
            catch (LocalStateChangedException) { return false; }
        });
        // Task.WhenAll keeps input order, so winners[0] is the left task's result; exactly one
        // true is expected, and the file must hold that winner's DeviceId.
        var winners = await Task.WhenAll(left, right);
        var raceResult = new Storage(raceDirectory, true).LoadSettings().DeviceId;
        assert(
            winners.Count(winner => winner) == 1 &&
            raceResult == (winners[0] ? leftSettings.DeviceId : rightSettings.DeviceId),
            "settings_concurrent_first_writers_commit_exactly_one_identity");

        await CrossProcess(assert);
    }

    private static async Task CrossProcess(Action<bool, string> assert)
    {
        // A GUID-named directory under the temp path, with the marker file, is what ValidFixture
        // accepts in both the child and the cleanup.
        var directory = Path.Combine(
            Path.GetTempPath(),
            FixturePrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(
            Path.Combine(directory, FixtureMarker),
            "Synthetic state; no installed app data.");
        try
        {
            var original = new Storage(directory, true);
            var settings = new Settings
            {
                DeviceName = "Same computer name",
                DeviceId = "synthetic-original"
            };
            original.SaveSettings(settings);

            using (var child = StartFixture(directory, "hold"))
            {
                try
                {
                    // Polls every 30 ms until the child reports "ready", exits early, or 20
                    // seconds pass.
                    var wait = Stopwatch.StartNew();
                    while (!File.Exists(Path.Combine(directory, "ready")) &&
                        !child.HasExited &&
                        wait.Elapsed < TimeSpan.FromSeconds(20))
                    {
                        await Task.Delay(30);
                    }
                    assert(
                        File.Exists(Path.Combine(directory, "ready")),
                        "state_lease_real_child_holds_data_directory");
                    var rejected = false;
                    try
                    {
                        // This runs in the parent process while the child holds the lease, so a
                        // throw shows exclusion across processes.
                        using var ignored = LocalStateLease.Agent(directory);
                    }
                    catch (LocalStateInUseException)
                    {
                        rejected = true;
                    }
                    assert(
                        rejected,
                        "state_lease_blocks_competing_os_process_independent_of_session_mutex");
                }
                finally
                {
                    // Written in finally so that the child leaves its wait loop even if an assert
                    // above throws, instead of running out its own 30 seconds and returning 41.
                    File.WriteAllText(
                        Path.Combine(directory, "release"),
                        "finish synthetic fixture");
                }

                // WaitAsync throws TimeoutException after 20 seconds; the child is never killed
                // here.
                await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
                assert(
                    child.ExitCode == 0,
                    "state_lease_fixture_exits_cooperatively_without_force_kill");
            }

            using (var child = StartFixture(directory, "replace"))
            {
                await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
                assert(
                    child.ExitCode == 0,
                    "settings_real_child_replaces_synthetic_identity");
            }

            // original last saved at the start of this method, before the child replaced the
            // identity, so its save is expected to be refused with the file bytes unchanged.
            var expectedDigest = Digest(Path.Combine(directory, "settings.dpapi"));
            assert(
                RejectStale(() => original.SaveSettings(settings)) &&
                expectedDigest == Digest(Path.Combine(directory, "settings.dpapi")),
                "settings_rejects_old_identity_after_other_process_save_without_data_loss");

            using (LocalStateLease.Agent(directory))
            {
                var reloaded = new Storage(directory, true).LoadSettings();
                assert(
                    reloaded.DeviceId == "synthetic-child-replacement",
                    "state_lease_next_process_loads_latest_durable_identity");
            }
        }
        finally
        {
            // Deletion happens only if the directory still passes every ValidFixture check.
            if (ValidFixture(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }

    private static Process StartFixture(string directory, string mode)
    {
        // Relaunches the running executable with the flag, the directory and the mode as separate
        // arguments; a null result from Process.Start becomes an exception.
        return Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            ArgumentList = { "--state-lease-fixture", directory, mode }
        }) ??
            throw new InvalidOperationException("Synthetic state fixture could not start.");
    }

    /// <summary>
    /// Returns a process exit code: 0 on success, 40 if the directory fails validation, 41 if
    /// "hold" timed out without "release", and 42 for any other mode.
    /// </summary>
    internal static int RunFixture(string directory, string mode)
    {
        if (!ValidFixture(directory))
        {
            return 40;
        }
        if (mode == "hold")
        {
            using (LocalStateLease.Agent(directory))
            {
                // "ready" is written only after the lease is acquired, so the parent seeing it
                // means the lease is already held.
                File.WriteAllText(
                    Path.Combine(directory, "ready"),
                    "exclusive handle acquired");
                var watch = Stopwatch.StartNew();
                // Waits up to 30 seconds, which is longer than the parent's 20-second wait for
                // "ready".
                while (!File.Exists(Path.Combine(directory, "release")) &&
                    watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(30);
                }
                return File.Exists(Path.Combine(directory, "release")) ? 0 : 41;
            }
        }
        if (mode == "replace")
        {
            using (LocalStateLease.Agent(directory))
            {
                var replacementStore = new Storage(directory, true);
                var settings = replacementStore.LoadSettings();
                settings.DeviceId = "synthetic-child-replacement";
                replacementStore.SaveSettings(settings);
                return 0;
            }
        }
        return 42;
    }

    private static bool ValidFixture(string directory)
    {
        // Full paths make relative and ".." forms compare correctly. The temp path is trimmed
        // because GetTempPath normally ends in a separator, while GetDirectoryName does not return
        // one.
        directory = Path.GetFullPath(directory);
        var temp = Path.GetFullPath(Path.GetTempPath())
            .TrimEnd(Path.DirectorySeparatorChar);
        var name = Path.GetFileName(directory);
        return string.Equals(
                Path.GetDirectoryName(directory), temp,
                StringComparison.OrdinalIgnoreCase) &&
            name.StartsWith(FixturePrefix, StringComparison.Ordinal) &&
            Guid.TryParseExact(name[FixturePrefix.Length..], "N", out _) &&
            Directory.Exists(directory) &&
            (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0 &&
            File.Exists(Path.Combine(directory, FixtureMarker));
    }

    private static string Digest(string path)
    {
        // Returns an uppercase hex SHA-256 of the whole file, so equal strings mean identical
        // bytes.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    /// <summary>
    /// Returns true only when the save throws LocalStateChangedException. It returns false when the
    /// save completes, and any other exception propagates to the caller.
    /// </summary>
    private static bool RejectStale(Action save)
    {
        try
        {
            save();
            return false;
        }
        catch (LocalStateChangedException) { return true; }
    }
}
