// A stand-in for the hosting panel's plug-in SDK (Dorvalix.Sdk.Plugins): only the names the plug-in uses.
using Dorvalix.Sdk.Plugins.Enums;

namespace Dorvalix.Sdk.Plugins.Provisioning;

/// <summary>The answer to a connection test: connected, or the outcome that kept it from connecting.</summary>
public sealed record PanelConnectionTestResult(bool IsConnected, PanelConnectionOutcome? Outcome)
{
    public static PanelConnectionTestResult Connected() => new(true, null);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(false, outcome);
}
