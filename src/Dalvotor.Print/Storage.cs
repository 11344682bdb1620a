/*
 * Keeps settings, a journal, a private identity and LAN printer state as JSON files protected with
 * DPAPI for the current user and a fixed entropy, alongside a rolling diagnostic log and a cache
 * folder. Every read, write and log append takes the same in-process lock. Each write serializes,
 * protects, writes to a write-through temp file and then moves it over the target. Settings also
 * carry a SHA-256 fingerprint of the protected bytes last read or written, and a settings write
 * under a cross-process lease throws LocalStateChangedException when the file on disk no longer
 * matches that fingerprint. LoadSettings normalizes the origin and saves at once when migration
 * changes it.
 */
namespace Dalvotor.Print;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;

internal sealed class Storage {
 private readonly bool isolatedTest;
 public string DirectoryPath{get;}
 public string CacheDirectory=>Path.Combine(DirectoryPath,"cache");
 private readonly object gate=new();
 /// <summary>
 /// Stays false until this instance has read or written settings; together with the fingerprint it
 /// tells Write whether the file on disk is the one last seen.
 /// </summary>
 private bool settingsObserved;
 private string settingsFingerprint; // null directly after first-run defaults; never an output.
 private static readonly byte[] Entropy=System.Text.Encoding.UTF8.GetBytes("DALVOTOR.Print.beta.v1");
 /// <summary>
 /// Only creates the directories; no settings are read here, so the first settings write needs an
 /// earlier LoadSettings or an absent file.
 /// </summary>
 public Storage (string directory,bool isolatedTest=false) {this.isolatedTest=isolatedTest;DirectoryPath=directory;Directory.CreateDirectory(directory);Directory.CreateDirectory(CacheDirectory);}
 public Settings LoadSettings () {
  var root=ReadSettingsDocument();
  // An absent file yields a default element (Undefined), so first run gets fresh defaults without
  // touching disk.
  if(root.ValueKind==JsonValueKind.Undefined)return new Settings();
  if(root.ValueKind!=JsonValueKind.Object)throw new InvalidDataException(UiText.Get("S282"));
  var value=root.Deserialize<Settings>(Product.Json)??throw new InvalidDataException(UiText.Get("S282"));
  // Takes the last property named origin, case-insensitively; a missing, non-string or blank value
  // becomes an empty Origin before migration.
  var origin=root.EnumerateObject().Where(p=>p.Name.Equals("origin",StringComparison.OrdinalIgnoreCase)).Select(p=>p.Value).LastOrDefault();
  if(origin.ValueKind!=JsonValueKind.String||string.IsNullOrWhiteSpace(origin.GetString()))value.Origin="";
  // A loopback absolute origin in isolated test mode is validated in test mode and returned
  // without migration or saving.
  if(isolatedTest&&Uri.TryCreate(value.Origin,UriKind.Absolute,out var loopback)&&loopback.IsLoopback) {
   Api.ValidateOrigin(value.Origin,true);value.IsolatedTestMode=true;return value;
  }
  if(MigrateLegacyOrigin(value))SaveSettings(value);
  return value;
 }
 /// <summary>
 /// If the origin validates, it is pinned to the default and the result reports whether anything
 /// differed; a pending pairing is moved to the default origin, or dropped if its origin fails. If
 /// the origin fails, pairing data is cleared and the result is always true. For example, a default
 /// origin with no pending pairing returns false, so nothing is saved.
 /// </summary>
 internal static bool MigrateLegacyOrigin(Settings settings) {
  try {
   Api.ValidateOrigin(settings.Origin,false);
   bool changed=settings.Origin!=Product.DefaultOrigin;var pending=settings.PendingPairing;
   if(pending!=null) {
    try {Api.ValidateOrigin(pending.Origin,false);changed|=pending.Origin!=Product.DefaultOrigin;settings.PendingPairing=pending with{Origin=Product.DefaultOrigin};}
    catch(ArgumentException){settings.PendingPairing=null;changed=true;}
   }
   settings.Origin=Product.DefaultOrigin;
   return changed;
  }
  catch(ArgumentException){}
  bool wasPaired=!string.IsNullOrWhiteSpace(settings.DeviceToken)||!string.IsNullOrWhiteSpace(settings.DeviceId);
  settings.Origin=Product.DefaultOrigin;settings.DeviceToken=null;settings.DeviceId=null;settings.PendingPairing=null;settings.PairedPhoneName=null;
  // Uses |= so a re-pair flag already set is kept even when nothing was paired now.
  settings.RequiresRePairAfterDomainChange|=wasPaired;
  return true;
 }
 public void SaveSettings (Settings settings) {lock(settings/*prevent mutation during serialization*/)Write("settings.dpapi",settings);}
 public List<JournalEntry> LoadJournal () => Read<List<JournalEntry>>("journal.dpapi")??new();
 public void SaveJournal (List<JournalEntry> journal) => Write("journal.dpapi",journal);
 internal T? ReadPrivate<T>() => Read<T>("private-identity.dpapi");
 internal void WritePrivate<T>(T value) => Write("private-identity.dpapi",value);
 internal LanPrinterState LoadLanPrinters() {
  // Checked() runs on both load and save, so both directions pass through it.
  return (Read<LanPrinterState>("lan-printers.dpapi")??new LanPrinterState()).Checked();
 }
 internal void SaveLanPrinters(LanPrinterState value) {
  Write("lan-printers.dpapi",value.Checked());
 }
 /// <summary>
 /// The fingerprint covers the protected bytes, not the plaintext, so Write can compare it directly
 /// with the file's raw contents.
 /// </summary>
 private JsonElement ReadSettingsDocument() {
  lock(gate){
   var path=Path.Combine(DirectoryPath,"settings.dpapi");
   if(!File.Exists(path)) {
    settingsFingerprint=null;settingsObserved=true;return default;
   }
   var protectedBytes=File.ReadAllBytes(path);
   var bytes=ProtectedData.Unprotect(protectedBytes,Entropy,DataProtectionScope.CurrentUser);
   try {
    var document=JsonSerializer.Deserialize<JsonElement>(bytes,Product.Json);
    if(document.ValueKind!=JsonValueKind.Object)throw new InvalidDataException(UiText.Get("S282"));
    settingsFingerprint=Convert.ToHexString(SHA256.HashData(protectedBytes));settingsObserved=true;return document;
   }finally{CryptographicOperations.ZeroMemory(bytes);}
  }
 }
 private T? Read<T>(string name) {
  lock(gate){
   var path=Path.Combine(DirectoryPath,name); if(!File.Exists(path))return default;
   var bytes=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);
   // A file holding JSON null is rejected rather than returned as null.
   try{return JsonSerializer.Deserialize<T>(bytes,Product.Json)??throw new InvalidDataException(UiText.Get("S282"));}
   finally{CryptographicOperations.ZeroMemory(bytes);}
  }
 }
 private void Write<T>(string name,T value) {
  lock(gate){
   // Acquire the cross-process lease before first observation and until the write completes.
   bool isSettingsFile=name=="settings.dpapi";
   using var leaseHandle=isSettingsFile?LocalStateLease.SettingsWrite(DirectoryPath):null;
   var path=Path.Combine(DirectoryPath,name);
   if(isSettingsFile){
    // Settings are the shared identity/revocation root: never overwrite unseen state.
    string? currentFingerprint=File.Exists(path)?Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))):null;
    // Throws if the file appeared without this instance seeing it, or if its hash differs from the
    // last one seen, which also covers a seen file later deleted or an absent one later created.
    // Example: two processes both load settings; after one saves, the other's saved hash no longer
    // matches, so its save throws.
    if(!settingsObserved&&currentFingerprint!=null||settingsObserved&&currentFingerprint!=settingsFingerprint)
     throw new LocalStateChangedException();
   }
   var bytes=JsonSerializer.SerializeToUtf8Bytes(value,Product.Json);
   byte[] protectedBytes;
   try{protectedBytes=ProtectedData.Protect(bytes,Entropy,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(bytes);}
   // The temp file and move keep the target from ever holding a partial write.
   var temp=path+".tmp";
   using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)) {
    stream.Write(protectedBytes);stream.Flush(flushToDisk:true);
   }
   File.Move(temp,path,overwrite:true);
   // Recording the hash of what was just written lets this instance's next settings write pass the
   // check.
   if(isSettingsFile){settingsFingerprint=Convert.ToHexString(SHA256.HashData(protectedBytes));settingsObserved=true;}
  }
 }
 public void Log (string eventName,string? jobId=null,Exception?error=null) {
  lock(gate){
   var path=Path.Combine(DirectoryPath,"agent.log");
   // Type and sanitized diagnostics only: exception messages may contain paths, URLs or document content.
   if(File.Exists(path)&&new FileInfo(path).Length>1024*1024)File.Move(path,Path.Combine(DirectoryPath,"agent.previous.log"),true);
   File.AppendAllText(path,$"{DateTimeOffset.UtcNow:O} {eventName} job={jobId??"-"} type={error?.GetType().Name??"-"}{(error is ApiException api?$" http={(int)api.StatusCode} code={api.BackendErrorCode??"-"} stage={ApiDiagnostics.StageLabel(api.Stage)}":"")}{Environment.NewLine}");
  }
 }
 public void ClearCache () {
  // Orphaned scratch is cleaned first; then only top-level files are deleted, and files that are
  // in use or denied are skipped.
  PrintProcessBoundary.CleanupOrphanedScratch(CacheDirectory);
  foreach(var file in Directory.EnumerateFiles(CacheDirectory))
   try {File.Delete(file);} catch(IOException) {}
   catch(UnauthorizedAccessException){}
 }
}
