/*
 * Printers count as loading while inventorySync's CurrentCount stands at zero.
 */
namespace Dalvotor.Print;

internal sealed partial class Agent
{
    public bool IsLoadingPrinters => inventorySync.CurrentCount == 0;
}
