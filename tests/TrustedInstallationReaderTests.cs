/*
 * The rules of TrustedInstallationReader.Read on records below /usr/share, the common application
 * data folder here; /tmp is world-writable, so a record there always fails the walk.
 */
using Mono.Unix.Native;

namespace PelviFen.Desktop.Recovery.Tests;

/// <summary>
/// xUnit builds a new instance for each case, so each case gets its own GUID-named folder and
/// Dispose removes it.
/// </summary>
public sealed class TrustedInstallationReaderTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory($"/usr/share/PelviFenTests-{Guid.NewGuid():N}").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The first case's trailing slash must be dropped in the result. A relative root, the test
    /// folder itself, schema 2, and ports 1023 and 65536 must all be rejected.
    /// </summary>
    [Theory]
    [InlineData("trusted", 1, "{0}/root/", 8080, true)]
    [InlineData("group-writable", 1, "{0}/root", 8080, false)]
    [InlineData("world-writable folder", 1, "{0}/root", 8080, false)]
    [InlineData("other owner", 1, "{0}/root", 8080, false)]
    [InlineData("link", 1, "{0}/root", 8080, false)]
    [InlineData("missing", 1, "{0}/root", 8080, false)]
    [InlineData("trusted", 2, "{0}/root", 8080, false)]
    [InlineData("trusted", 1, "{0}/root", 1023, false)]
    [InlineData("trusted", 1, "{0}/root", 65536, false)]
    [InlineData("trusted", 1, "root", 8080, false)]
    [InlineData("trusted", 1, "{0}", 8080, false)]
    public void Read_ReturnsTheNormalisedRecordOnlyWhenEveryRulePasses(string file, int schemaVersion, string installRoot, int webPort, bool trusted)
    {
        Directory.CreateDirectory(Path.Combine(folder, "root", "www"));
        var path = Path.Combine(folder, "installation.json");
        // For "link", the JSON goes to a .real file, and the expected path later becomes a
        // symbolic link to it.
        File.WriteAllText(file == "link" ? path + ".real" : path, $$"""{"SchemaVersion":{{schemaVersion}},"InstallRoot":"{{string.Format(installRoot, folder)}}","WebPort":{{webPort}}}""");
        // Convert.ToInt32 with base 8 turns the text "755" into 493 and "777" into 511.
        File.SetUnixFileMode(folder, (UnixFileMode)Convert.ToInt32(file == "world-writable folder" ? "777" : "755", 8));
        File.SetUnixFileMode(file == "link" ? path + ".real" : path, (UnixFileMode)Convert.ToInt32(file == "group-writable" ? "664" : "644", 8));
        // Makes uid 1000 own the record while group 0 stays.
        if (file == "other owner") Syscall.chown(path, 1000, 0);
        if (file == "link") File.CreateSymbolicLink(path, path + ".real");

        var record = TrustedInstallationReader.Read(file == "missing" ? path + ".none" : path);

        // Records compare by value, and Path.Combine gives the root without the trailing slash
        // from the first case.
        Assert.Equal(trusted ? new(1, Path.Combine(folder, "root"), 8080) : null, record);
    }
}
