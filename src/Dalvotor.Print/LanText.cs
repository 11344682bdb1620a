/*
 * Supplies English or Romanian text for the local-network printer screens by key. Get first asks
 * UiText for a shared string. It uses the Source table here only when UiText hands the key back
 * unchanged, and the language choice also comes from UiText.Language. Format adds culture-aware
 * placeholder substitution on top of Get, so keys whose text contains {0} should go through Format
 * rather than Get.
 */
namespace Dalvotor.Print;

internal static class LanText
{
    /// <summary>
    /// Each key maps to one English and one Romanian string, and both must be filled in because Get
    /// picks one column at run time without checking for an empty or missing translation. A key
    /// that UiText already resolves is never read from this table.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, (string English, string Romanian)> Source = new Dictionary<string, (string, string)>
    {
        ["L001"] = ("Local network printers", "Imprimante din rețeaua locală"),
        ["L002"] = ("Find printers", "Caută imprimante"),
        ["L003"] = ("Add to this list", "Adaugă în această listă"),
        ["L004"] = ("Ignore", "Ignoră"),
        ["L005"] = ("Connect phone locally", "Conectează telefonul local"),
        ["L006"] = ("Finding printers…", "Caut imprimante…"),
        ["L007"] = ("No printers discovered. Check that both devices use the same local network.", "Nu am găsit imprimante. Verifică dacă dispozitivele folosesc aceeași rețea locală."),
        ["L008"] = ("Printer", "Imprimantă"),
        ["L009"] = ("Connection", "Conexiune"),
        ["L010"] = ("Compatibility", "Compatibilitate"),
        ["L011"] = ("Phone checks IPP support", "Telefonul verifică suportul IPP"),
        ["L012"] = ("Detected; direct printing not verified", "Detectată; printarea directă nu este verificată"),
        ["L013"] = ("Shared Windows profile", "Profil Windows partajat"),
        ["L014"] = ("Saved locally", "Păstrată local"),
        ["L015"] = ("New printers found", "Imprimante noi găsite"),
        ["L016"] = ("New devices: {0}. Open Settings → Local network printers to review them.", "Dispozitive noi: {0}. Deschide Setări → Imprimante din rețeaua locală pentru a le verifica."),
        ["L017"] = ("Scan with TALRIRA on your phone. This is a local connection hint; the phone checks the printer before you add it. Keep both devices on the same network.", "Scanează din TALRIRA pe telefon. Acesta este un indiciu de conectare locală; telefonul verifică imprimanta înainte de adăugare. Păstrează dispozitivele în aceeași rețea."),
        ["L018"] = ("Local discovery does not install drivers, share printers or change your default printer. Some detected printers still need Windows.", "Descoperirea locală nu instalează drivere, nu partajează imprimante și nu schimbă imprimanta implicită. Unele imprimante detectate au în continuare nevoie de Windows."),
        ["L019"] = ("The local list is full. Remove an unused entry before adding another.", "Lista locală este plină. Elimină o intrare nefolosită înainte de a adăuga alta."),
        ["L020"] = ("Local settings could not be saved. Your Windows printers and print queue are unchanged.", "Setările locale nu au putut fi salvate. Imprimantele Windows și coada de printare nu au fost modificate."),
        ["L021"] = ("No suitable local network is available.", "Nu este disponibilă o rețea locală potrivită."),
        ["L022"] = ("Discovery finished. Some network responses may be blocked; you can retry.", "Căutarea s-a încheiat. Unele răspunsuri din rețea pot fi blocate; poți încerca din nou."),
        ["L023"] = ("Discovery finished. Select a printer to continue.", "Căutarea s-a încheiat. Selectează o imprimantă pentru a continua."),
        ["L024"] = ("This printer has no verified local IPP address. Continue using its Windows queue.", "Această imprimantă nu are o adresă IPP locală verificată. Folosește în continuare coada sa Windows."),
        ["L025"] = ("Local discovery is unavailable in this preview.", "Descoperirea locală nu este disponibilă în această previzualizare."),
        ["L026"] = ("Remove from local list", "Elimină din lista locală"),
        ["L027"] = ("No document is sent when you scan this code.", "Scanarea acestui cod nu trimite niciun document."),
        ["L028"] = ("USB / Windows connection", "Conexiune USB / Windows"),
        ["L029"] = ("Local data could not be read. Discovery remains available, but saving is disabled to protect the existing list.", "Datele locale nu au putut fi citite. Căutarea rămâne disponibilă, dar salvarea este dezactivată pentru a proteja lista existentă."),
        ["L030"] = ("Direct LAN · phone verifies compatibility", "Direct LAN · telefonul verifică compatibilitatea"),
        ["L031"] = ("Choose the local printer for Windows profile “{0}”. Check both names before continuing.", "Alege imprimanta locală pentru profilul Windows „{0}”. Verifică ambele nume înainte de a continua.")
    };

    /// <summary>
    /// Returns UiText's text when it differs from the key; otherwise it indexes Source, which
    /// throws KeyNotFoundException if the key exists in neither place.
    /// </summary>
    internal static string Get(string key)
    {
        // An unchanged return from UiText is treated as "no shared text", so a shared string that
        // happened to equal its own key would fall through to Source.
        var shared = UiText.Get(key);
        if (shared != key) return shared;
        // Only the exact value "ro" selects Romanian; a Language of "ro-RO", "de" or anything else
        // gets the English column.
        return UiText.Language == "ro" ? Source[key].Romanian : Source[key].English;
    }

    /// <summary>
    /// Substitutes values into the looked-up text using the current culture's formatting. For
    /// example, Format("L016", 3) with English selected yields "New devices: 3. Open Settings →
    /// Local network printers to review them." A placeholder with no matching value makes
    /// string.Format throw FormatException.
    /// </summary>
    internal static string Format(string key, params object[] values) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Get(key), values);
}
