/*
 * Stand-in, off Windows, for Windows file security (System.IO.FileSystem.AccessControl): the
 * members TrustedInstallationReader calls, read from the Unix owner and mode of the real file or
 * folder. Each write bit of the mode is an Allow rule with write rights for the owner, the group
 * or Everyone.
 */
using System.Security.Principal;
using Mono.Unix;

namespace System.Security.AccessControl;

[Flags]
internal enum FileSystemRights { CreateFiles = 2, AppendData = 4, WriteExtendedAttributes = 16, DeleteSubdirectoriesAndFiles = 64, WriteAttributes = 256, Delete = 65536, ChangePermissions = 262144, TakeOwnership = 524288 }

internal enum AccessControlType { Allow, Deny }

internal sealed record FileSystemAccessRule(SecurityIdentifier IdentityReference, FileSystemRights FileSystemRights, AccessControlType AccessControlType);

internal static class FileSystemAclExtensions
{
    /// <summary>
    /// Serves both FileInfo and DirectoryInfo.
    /// </summary>
    public static FileSystemSecurity GetAccessControl(this FileSystemInfo info) => new(new UnixFileInfo(info.FullName));
}

internal sealed class FileSystemSecurity(UnixFileSystemInfo info)
{
    private const FileSystemRights Write = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes;
    /// <summary>
    /// Root is SYSTEM; other users and groups take the S-1-22 form that maps Unix ids to identifiers.
    /// </summary>
    public SecurityIdentifier GetOwner(Type targetType) => info.OwnerUserId == 0 ? new(WellKnownSidType.LocalSystemSid, null) : new($"S-1-22-1-{info.OwnerUserId}");
    public FileSystemAccessRule[] GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
    {
        var writers = new List<SecurityIdentifier>();
        if (info.FileAccessPermissions.HasFlag(FileAccessPermissions.UserWrite)) writers.Add(GetOwner(targetType));
        if (info.FileAccessPermissions.HasFlag(FileAccessPermissions.GroupWrite)) writers.Add(new($"S-1-22-2-{info.OwnerGroupId}"));
        if (info.FileAccessPermissions.HasFlag(FileAccessPermissions.OtherWrite)) writers.Add(new(WellKnownSidType.WorldSid, null));
        return writers.Select(writer => new FileSystemAccessRule(writer, Write, AccessControlType.Allow)).ToArray();
    }
}
