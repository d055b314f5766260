/*
 * Declares five named scenarios as a plain enum with no attached behavior.
 */
namespace Beacon.Integrations.TikTok;

public enum SimulationScenario
{
    FirstTimeViewer,
    SarahReturns,
    NursingJourneyReturns,
    RepeatNormalMessage,
    ViewerWithReminder
}
