/*
 * Declares a single operation that places a text string on the clipboard.
 */
namespace Beacon.App;

public interface IClipboardService
{
    void SetText(string text);
}
