/*
 * Reports live status by resolving the room view model on each read; a missing service or any
 * exception means not live.
 */
using Beacon.Core;

namespace Beacon.App;

public sealed class LiveRoomSessionGate(IServiceProvider services) : ILiveSessionGate
{
    public bool IsLive
    {
        get
        {
            try
            {
                return services.GetService(typeof(LiveRoomViewModel)) is LiveRoomViewModel live && live.IsSessionActive;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
