/*
 * Picks the UI language and looks up strings in JSON catalogs embedded as manifest resources, each
 * loaded once and cached by code. Configure resolves a preference or the system culture to a
 * supported code, falling back to English, and applies it as the default and current culture. Get
 * falls back from the current language to English and then to the key itself. SavedMessage maps
 * stored Romanian or English text back to the current language.
 */
namespace Dalvotor.Print;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

/// <summary>Embedded translation catalogs.</summary>
internal static class UiText {
 internal static string Language => language;
 private static readonly string SystemLanguage=CultureInfo.CurrentUICulture.Name;
 internal static readonly string[] Languages=["ro","en","fr","it","es","pt","hu","bg","cs","de","pl","da","sv","ru"];
 internal static readonly string[] NativeNames=["Română","English","Français","Italiano","Español","Português","Magyar","Български","Čeština","Deutsch","Polski","Dansk","Svenska","Русский"];
 private static readonly Dictionary<string,Dictionary<string,string>> Catalogs=new(StringComparer.Ordinal);private static string language="en";
 /// <summary>
 /// Unknown values become "", which Resolve treats as no preference and so follows the system
 /// language.
 /// </summary>
 internal static string NormalizePreference(string?preference)=>preference is not null&&Languages.Contains(preference,StringComparer.Ordinal)?preference:"";
 internal static string Resolve(string?preference,string systemLanguage) {
  string candidate=string.IsNullOrWhiteSpace(preference)?systemLanguage:preference;
  // Example: "pt_BR" becomes "pt-BR", then "pt"; "zh-Hans" becomes "zh", which is not listed, so
  // "en" is returned.
  candidate=candidate.Replace('_','-').Split('-')[0].ToLowerInvariant();
  return Languages.Contains(candidate,StringComparer.Ordinal)?candidate:"en";
 }
 internal static void Configure(string preference,string?systemLanguage=null){
  language=Resolve(preference,systemLanguage??SystemLanguage);
  var culture=CultureInfo.CreateSpecificCulture(language);CultureInfo.DefaultThreadCurrentUICulture=culture;CultureInfo.DefaultThreadCurrentCulture=culture;
  CultureInfo.CurrentUICulture=culture;CultureInfo.CurrentCulture=culture;
 }
 internal static IReadOnlyDictionary<string,string> Catalog(string code) {
  // The lock covers both lookup and lazy loading, so each catalog is read once even with
  // concurrent callers.
  lock(Catalogs) {
   if(!Catalogs.TryGetValue(code,out var catalog)) {
    using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream($"Dalvotor.Print.Localization.{code}.json");
    // A missing resource caches an empty catalog, so lookups fall through to English or the key.
    catalog=stream is null?new():JsonSerializer.Deserialize<Dictionary<string,string>>(stream)??new();
    Catalogs.Add(code,catalog);
   }
   return catalog;
  }
 }
 internal static string Get(string key)=>Catalog(language).GetValueOrDefault(key)??Catalog("en").GetValueOrDefault(key)??key;
 internal static string Format(string key,params object[]values)=>string.Format(CultureInfo.CurrentCulture,Get(key),values);
 internal static string SavedMessage(string message) {
  // Romanian is searched before English, and the first entry whose text matches exactly decides
  // the key; unmatched text is returned unchanged.
  foreach(string code in new[]{"ro","en"})foreach(var pair in Catalog(code))if(pair.Value==message)return Get(pair.Key);
  return message;
 }
}
