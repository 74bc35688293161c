using System.Security.AccessControl;
using System.Security.Principal;
using Ralnovia.Core.Logging;

namespace Ralnovia.Platform;

/// <summary>
/// Keeps the data root and every file written in it private to the user: the folder and each
/// file get an access list of their own, no longer inherited from above, that grants the
/// current user alone full control. Files made in the root inherit that; a write that replaced
/// a file (write aside, then move over) reasserts it.
/// </summary>
public static class PrivateFiles
{
    /// <summary>The first thing at start: the root, made if need be, private with all it holds.</summary>
    public static void ProtectRoot(string root)
    {
        try
        {
            var directory = Directory.CreateDirectory(root);
            if (!OperatingSystem.IsWindows()) return;
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(CurrentUser(), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or PrivilegeNotHeldException or InvalidOperationException)
        {
            Log.Warn("the data folder could not be made private: " + e.GetType().Name);
        }
    }

    /// <summary>After each write: the file just written is the user's alone again.</summary>
    public static void Reassert(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(CurrentUser(), FileSystemRights.FullControl,
                AccessControlType.Allow));
            new FileInfo(path).SetAccessControl(security);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or PrivilegeNotHeldException or InvalidOperationException)
        {
            Log.Warn("a data file could not be made private: " + e.GetType().Name);
        }
    }

    private static SecurityIdentifier CurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User!;
    }
}
