/*
 * Stand-in, off Windows, for Windows security identifiers (System.Security.Principal.Windows):
 * equal by value, built from a well-known kind or from the identifier's text.
 */
namespace System.Security.Principal;

internal enum WellKnownSidType { WorldSid = 1, LocalSystemSid = 22, BuiltinAdministratorsSid = 26 }

internal sealed record SecurityIdentifier(string Value)
{
    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier? domainSid) : this(sidType switch { WellKnownSidType.WorldSid => "S-1-1-0", WellKnownSidType.LocalSystemSid => "S-1-5-18", _ => "S-1-5-32-544" }) { }
}
