// Stand-in for System.Security.Principal.WindowsIdentity/WindowsPrincipal in the net10.0 build for
// Linux: "Administrator" means the process runs privileged (root); every process counts as "User".

namespace System.Security.Principal;

public enum WindowsBuiltInRole { Administrator, User }

public sealed class WindowsIdentity : IDisposable
{
    private WindowsIdentity() { }

    public static WindowsIdentity GetCurrent() => new();

    public void Dispose() { }
}

public sealed class WindowsPrincipal
{
    public WindowsPrincipal(WindowsIdentity ntIdentity)
    {
        ArgumentNullException.ThrowIfNull(ntIdentity);
    }

    public bool IsInRole(WindowsBuiltInRole role) => role switch
    {
        WindowsBuiltInRole.Administrator => Environment.IsPrivilegedProcess,
        WindowsBuiltInRole.User => true,
        _ => false
    };
}
