/*
 * Declares an asynchronous send of a feedback category, message and version string.
 */
using System.Threading.Tasks;

namespace Beacon.App;

public interface IFeedbackSender
{
    Task SendAsync(string category, string message, string version);
}
