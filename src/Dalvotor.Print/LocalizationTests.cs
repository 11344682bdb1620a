/*
 * Checks that every UI language has the same message keys and placeholders as English. It also
 * checks that switching language leaves the pairing QR payload, API URLs, media IDs and JSON
 * output unchanged, and that saving settings after a language change keeps the stored identity
 * values. Run reports most results through the caller's assert callback but throws
 * InvalidDataException on a broken catalog entry. It restores the starting language on exit.
 */
using System.Drawing.Printing;
using System.Text.RegularExpressions;

namespace Dalvotor.Print;

// Localization and durable local-state behavioral contracts. These checks do
// not contact the network or present UI.
internal static class LocalizationTests
{
    internal static void Run(string directory, Action<bool, string> assert)
    {
        // Restored in the finally block, because Configure changes shared UiText state that later
        // code would otherwise see.
        string original = UiText.Language;
        try
        {
            // Supported OS locales are reduced to their language part; an unsupported one, zh-CN
            // here, falls back to en.
            assert(UiText.Resolve(null, "fr-CA") == "fr" &&
                   UiText.Resolve(null, "pt-BR") == "pt" &&
                   UiText.Resolve(null, "zh-CN") == "en",
                   "locale_os_regions_and_unsupported_english_fallback");
            // An explicit saved preference wins over the OS locale, and an unrecognized preference
            // normalizes to empty instead of being kept.
            assert(UiText.Resolve("ro", "de-DE") == "ro" &&
                   UiText.NormalizePreference("invalid") == "",
                   "locale_explicit_preference_and_safe_unknown_value");
            IReadOnlyDictionary<string, string> english = UiText.Catalog("en");
            var pairing = new PairingStart(new string('a', 32), "TESTCODE", "synthetic-poll-token",
                DateTimeOffset.FromUnixTimeSeconds(1_793_274_000), new string('b', 64),
                PrivateProtocol.B64(new byte[32]), PrivateProtocol.B64(Enumerable.Repeat((byte)1, 32).ToArray()));
            // Reference values are computed once under the starting language, and each loop pass
            // must reproduce them exactly.
            string qrPayload = PairingCoordinator.QrPayload("https://agent.example", pairing, false);
            string wireFraction = JsonSerializer.Serialize(new { copies = 2, scale = 1.25m,
                status = "queued", mediaId = "a4" }, Product.Json);
            foreach (string language in UiText.Languages)
            {
                IReadOnlyDictionary<string, string> catalog = UiText.Catalog(language);
                // Equal counts plus every English key present means each catalog has exactly the
                // English key set.
                assert(catalog.Count == english.Count && english.Keys.All(catalog.ContainsKey),
                    $"locale_complete_keys_{language}");
                foreach (var pair in english)
                {
                    string translation = catalog[pair.Key];
                    // Placeholders may move within a translation, but the sorted set must match.
                    // For example, "{PRODUCT}: {0}" passes against "{0} in {PRODUCT}" because both
                    // yield the same two tokens, while a translation that drops {0} throws.
                    if (string.IsNullOrWhiteSpace(translation) ||
                        !Tokens(pair.Value).SequenceEqual(Tokens(translation)))
                        throw new InvalidDataException($"Invalid locale resource {language}/{pair.Key}");
                }
                UiText.Configure(language);
                // The count must appear formatted in the current culture, and no raw {0} may
                // remain.
                assert(UiText.Format("S339", 3).Contains(3.ToString(System.Globalization.CultureInfo.CurrentCulture)) &&
                       !UiText.Format("S339", 3).Contains("{0}"),
                    $"locale_count_format_{language}");
                // SavedMessage is expected to turn text stored in Romanian into the active
                // language's text for the same key.
                assert(UiText.Get("S001") == catalog["S001"] &&
                       UiText.SavedMessage(UiText.Catalog("ro")["S282"]) == catalog["S282"],
                    $"locale_lookup_and_legacy_message_{language}");
                // For the media ID, raw kind 123 at 800 by 1100 must give win-123-800-1100, with
                // the paper's display name left out.
                assert(PairingCoordinator.QrPayload("https://agent.example", pairing, false) == qrPayload &&
                       Api.Endpoint("https://agent.example", "/v1/agent/phones", 100).EndsWith("&offset=100", StringComparison.Ordinal) &&
                       Printers.MediaId(new PaperSize("Customer paper name", 800, 1100) { RawKind = 123 }) == "win-123-800-1100" &&
                       JsonSerializer.Serialize(new { copies = 2, scale = 1.25m, status = "queued", mediaId = "a4" }, Product.Json) == wireFraction,
                    $"locale_preserves_qr_protocol_media_and_json_{language}");
            }

            Storage storage = new(Path.Combine(directory, "localization"), false);
            Settings initial = storage.LoadSettings();
            initial.DeviceId = "unchanged-device"; initial.DeviceToken = "synthetic-credential";
            // Mixes a bullet, a Romanian letter and Cyrillic to check that non-ASCII text survives
            // a save and reload.
            initial.DeviceName = "Client name • Ț / Русский";
            initial.PrivacyRecipientKid = "synthetic-recipient";
            initial.SharedPrinters["driver-key"] = true;
            storage.SaveSettings(initial);
            // The second save changes only Language; the reload then checks that the values
            // written by the first save are still there.
            initial.Language = "hu"; storage.SaveSettings(initial);
            // A fresh Storage reads the file back, so nothing held by the first instance can hide
            // a lost field.
            Settings reloaded = new Storage(storage.DirectoryPath, false).LoadSettings();
            assert(reloaded.Language == "hu" && reloaded.DeviceId == initial.DeviceId &&
                   reloaded.DeviceToken == initial.DeviceToken &&
                   reloaded.PrivacyRecipientKid == initial.PrivacyRecipientKid &&
                   reloaded.DeviceName == initial.DeviceName &&
                   reloaded.SharedPrinters["driver-key"],
                   "locale_save_preserves_identity_pairing_and_printer_values");
        }
        finally { UiText.Configure(original); }
    }

    /// <summary>
    /// Returns the numbered and named placeholders sorted, so their position in the text does not
    /// affect the comparison.
    /// </summary>
    internal static string[] Tokens(string value) => Regex.Matches(value,
        @"\{(?:\d+|PRODUCT|VERSION)\}").Select(m => m.Value).Order().ToArray();
}
