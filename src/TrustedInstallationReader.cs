/*
 * Returns the machine installation record only when the file and each folder above it, up to the
 * common application data folder, pass an owner and access check. It then validates and normalizes
 * the contents. Any failed check, or any expected I/O, access, argument or JSON error, yields
 * null.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using PelviFen.Desktop.Core;

namespace PelviFen.Desktop.Recovery;

public static class TrustedInstallationReader
{
    public static string MetadataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelviFen", "Desktop", "installation.json");
    public static MachineInstallation? Read(string? path = null)
    {
        try
        {
            path ??= MetadataPath;
            var file = new FileInfo(path);
            // Reparse points are refused so a link cannot redirect the read, and the 64 KiB cap
            // bounds it.
            if (!file.Exists || file.Length > 65536 || file.Attributes.HasFlag(FileAttributes.ReparsePoint) || !Trusted(file.GetAccessControl())) return null;
            // The walk stops before the common application data folder itself. A path outside it
            // is checked up to the drive root.
            for (DirectoryInfo? folder = file.Directory; folder is not null && !string.Equals(folder.FullName, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringComparison.OrdinalIgnoreCase); folder = folder.Parent)
                if (folder.Attributes.HasFlag(FileAttributes.ReparsePoint) || !Trusted(folder.GetAccessControl())) return null;
            var value = JsonSerializer.Deserialize<MachineInstallation>(File.ReadAllText(path));
            // The port must be 1024 to 65535, and InstallRoot must be absolute and contain a www
            // folder.
            if (value?.SchemaVersion != 1 || value.WebPort is < 1024 or > 65535 || string.IsNullOrWhiteSpace(value.InstallRoot) || !Path.IsPathFullyQualified(value.InstallRoot) || !Directory.Exists(Path.Combine(value.InstallRoot, "www"))) return null;
            // Normalized without a trailing separator, except on a drive root, so RunAsync can append
            // "www" and compare paths.
            return value with { InstallRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value.InstallRoot)) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or System.Security.SecurityException) { return null; }
    }
    private static bool Trusted(FileSystemSecurity security)
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        // The owner must be Administrators or SYSTEM.
        if (!administrators.Equals(security.GetOwner(typeof(SecurityIdentifier))) && !system.Equals(security.GetOwner(typeof(SecurityIdentifier)))) return false;
        FileSystemRights unsafeRights = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        // Inherited rules count too. A rule fails only if it allows one of the rights above to an
        // identity other than Administrators or SYSTEM, so deny rules and read-only grants pass.
        return security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>().All(rule => rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & unsafeRights) == 0 || administrators.Equals(rule.IdentityReference) || system.Equals(rule.IdentityReference));
    }
}
