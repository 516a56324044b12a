// A stand-in for the hosting panel's plug-in SDK (Dorvalix.Sdk.Plugins): only the names the plug-in uses.
namespace Dorvalix.Sdk.Plugins.Diagnostics;

/// <summary>Marks a property whose value must never reach a log or a diagnostic event.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretMemberAttribute : Attribute
{
}
