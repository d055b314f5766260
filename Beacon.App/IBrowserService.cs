/*
 * Declares a single operation that opens a given URL string.
 */
namespace Beacon.App;

public interface IBrowserService
{
    void Open(string url);
}
