// Stand-in for the Windows registry (Microsoft.Win32.Registry.CurrentUser): each key is a JSON file under the user's application data.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "registry-standin", "HKCU"));
}

internal sealed class RegistryKey(string path) : IDisposable
{
    private sealed record Entry(RegistryValueKind Kind, System.Text.Json.JsonElement Value);

    private string File => path + ".json";

    private Dictionary<string, Entry> Values() => System.IO.File.Exists(File)
        ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Entry>>(System.IO.File.ReadAllBytes(File))
        : new();

    private RegistryKey Child(string name) => new(Path.Combine(path, name.Replace('\\', '/')));

    /// <summary>
    /// Unlike Windows, a key made by CreateSubKey opens as null here until a value has been written
    /// to it.
    /// </summary>
    public RegistryKey OpenSubKey(string name) => System.IO.File.Exists(Child(name).File) ? Child(name) : null;

    public RegistryKey CreateSubKey(string name)
    {
        var key = Child(name);
        Directory.CreateDirectory(Path.GetDirectoryName(key.File));
        return key;
    }

    public object GetValue(string name, object defaultValue = null, RegistryValueOptions options = RegistryValueOptions.None) =>
        !Values().TryGetValue(name, out var entry) ? defaultValue
        : entry.Kind == RegistryValueKind.DWord ? entry.Value.GetInt32() : entry.Value.GetString();

    public RegistryValueKind GetValueKind(string name) => Values()[name].Kind;

    public void SetValue(string name, object value, RegistryValueKind kind = RegistryValueKind.String)
    {
        var values = Values();
        values[name] = new(kind, System.Text.Json.JsonSerializer.SerializeToElement(value));
        System.IO.File.WriteAllBytes(File, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(values));
    }

    /// <summary>
    /// throwOnMissingValue is ignored here; Windows throws ArgumentException for a missing value
    /// when it is true.
    /// </summary>
    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var values = Values();
        if (values.Remove(name)) System.IO.File.WriteAllBytes(File, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(values));
    }

    public void Dispose() { }
}
