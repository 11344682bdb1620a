/*
 * Declares an on/off preference with snapshot capture, apply and restore.
 */
namespace Dalvotor.Print;

internal interface IStartupPreferences
{
    bool Enabled { get; }
    StartupSnapshot Capture();
    void Apply(bool enabled);
    void Restore(StartupSnapshot snapshot);
}
