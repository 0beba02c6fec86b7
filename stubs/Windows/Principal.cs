// Stands in for Windows accounts (System.Security.Principal): the current identity, its
// Administrators membership and the names of well-known groups. Keeps no state: a process is an
// administrator when it is privileged (root), and well-known SIDs resolve to their Windows names.
namespace System.Security.Principal;

public enum WindowsBuiltInRole
{
    Administrator = 0x220
}

public enum WellKnownSidType
{
    InteractiveSid = 11
}

public sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity(bool isPrivileged) => IsPrivileged = isPrivileged;

    internal bool IsPrivileged { get; }

    public static WindowsIdentity GetCurrent() => new(Environment.IsPrivilegedProcess);

    public void Dispose()
    {
    }
}

public class WindowsPrincipal(WindowsIdentity ntIdentity)
{
    public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && ntIdentity.IsPrivileged;
}

public abstract class IdentityReference
{
    public abstract string Value { get; }
}

public sealed class NTAccount(string name) : IdentityReference
{
    public override string Value => name;
}

public sealed class SecurityIdentifier : IdentityReference
{
    // Well-known SIDs with the account names Windows gives them.
    private static readonly Dictionary<WellKnownSidType, (string Sid, string Account)> s_wellKnown = new()
    {
        [WellKnownSidType.InteractiveSid] = ("S-1-5-4", "NT AUTHORITY\\INTERACTIVE")
    };

    private readonly string _account;

    public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
        => (Value, _account) = s_wellKnown[sidType];

    public override string Value { get; }

    public IdentityReference Translate(Type targetType)
        => targetType == typeof(NTAccount) ? new NTAccount(_account) : this;
}
