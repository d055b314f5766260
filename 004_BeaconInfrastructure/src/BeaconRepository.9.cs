using Beacon.Core;

namespace Beacon.Infrastructure;

public sealed partial class BeaconRepository : IBeaconRepository, ILiveSessionStore, ICommunityHistorySource
{
}
