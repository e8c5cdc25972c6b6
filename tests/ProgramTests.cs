/*
 * The program run as a user runs it, through Main, against the stand-ins beside the test assembly:
 * each test writes the trusted record, the IIS stand-in's configuration on a free port and the
 * installed services, all stopped, and stops its site afterwards. The tests share the record's
 * fixed path, so they stay in this one class, which runs them one at a time.
 */
using System.Diagnostics;

namespace PelviFen.Desktop.Recovery.Tests;

public sealed class ProgramTests : IDisposable
{
    private static readonly string Stubs = Path.Combine(AppContext.BaseDirectory, "System32");
    private static readonly string Config = Path.Combine(Stubs, "inetsrv", "appcmd.conf");
    /// <summary>
    /// Field initializers run before the constructor body, so this captures any record already at
    /// the shared path before the constructor overwrites it. Dispose writes it back, or deletes the
    /// file if there was none.
    /// </summary>
    private readonly string? originalRecord = File.Exists(TrustedInstallationReader.MetadataPath) ? File.ReadAllText(TrustedInstallationReader.MetadataPath) : null;
    private readonly string installRoot = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The same port goes into the record and into the site binding, so they agree unless the
    /// "port" case shifts the binding by one.
    /// </summary>
    private readonly int port = HealthProbeTests.FreePort();

    public ProgramTests()
    {
        Directory.CreateDirectory(Path.Combine(installRoot, "www"));
        // The "page" case deletes this file and expects the not-answering message, so a successful
        // start depends on it being there.
        File.WriteAllText(Path.Combine(installRoot, "www", "install.php"), "<?php");
        Directory.CreateDirectory(Path.GetDirectoryName(TrustedInstallationReader.MetadataPath)!);
        // With $$, single braces stay literal JSON and only {{ }} interpolates; the property names
        // match MachineInstallation.
        File.WriteAllText(TrustedInstallationReader.MetadataPath, $$"""{"SchemaVersion":1,"InstallRoot":"{{installRoot}}","WebPort":{{port}}}""");
        Directory.CreateDirectory(Path.Combine(Stubs, "config", "services"));
        // Each service starts as "Stopped", text that ServiceController parses with Enum.Parse.
        foreach (var service in Services) File.WriteAllText(ServiceFile(service), "Stopped");
        // Fields are space-separated, so State can read the fourth word of a "state" line. The
        // "folder", "pool" and "port" cases each edit one of these lines.
        File.WriteAllLines(Config, [$"vdir PelviFenCMS/ physicalPath {installRoot}/www", "app PelviFenCMS/ applicationPool PelviFenCMSPool", $"site PelviFenCMS bindings http/127.0.0.1:{port}:", "site PelviFenCMS state Stopped", "apppool PelviFenCMSPool state Stopped"]);
    }

    private static string[] Services => ["PelviFenMariaDB", "WAS", "W3SVC"];
    private static string ServiceFile(string service) => Path.Combine(Stubs, "config", "services", service);

    public void Dispose()
    {
        // WaitForExit lets the stop finish before the record is restored and the install folder is
        // deleted.
        Process.Start(Path.Combine(Stubs, "inetsrv", "appcmd.exe"), ["stop", "site", "/site.name:PelviFenCMS"]).WaitForExit();
        if (originalRecord is null) File.Delete(TrustedInstallationReader.MetadataPath);
        else File.WriteAllText(TrustedInstallationReader.MetadataPath, originalRecord);
        Directory.Delete(installRoot, true);
    }

    /// <summary>
    /// Runs the program's entry point, which waits for Main, and returns its exit code and output.
    /// </summary>
    private static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // The argument array holds one element, the string array, to match a Main that takes
        // string[]. The finally restores the console even when Main throws, which reflection
        // reports as TargetInvocationException.
        try { return ((int)typeof(LocalServerRecovery).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString().Trim()); }
        finally { Console.SetOut(console); }
    }

    /// <summary>
    /// For example, "site PelviFenCMS state Stopped" splits into four words, and index 3 is
    /// "Stopped". Single throws if no line or more than one line matches.
    /// </summary>
    private static string State(string type) => File.ReadAllLines(Config).Single(line => line.StartsWith($"{type} ") && line.Contains(" state ")).Split(' ')[3];
    private static string SitePid() => File.ReadAllText(Path.Combine(Stubs, "inetsrv", "PelviFenCMS.pid"));

    [Theory]
    [InlineData]
    [InlineData("bogus")]
    [InlineData("start", "restart")]
    public void BadArguments_PrintTheUsageLine(params string[] args) =>
        Assert.Equal((2, "Use start or restart. Paths and commands are not accepted."), Run(args));

    [Fact]
    public void Start_BringsUpEverythingStopped()
    {
        Assert.Equal((0, "The local server is ready."), Run("start"));
        Assert.All(Services, service => Assert.Equal("Running", File.ReadAllText(ServiceFile(service))));
        Assert.Equal(("Started", "Started"), (State("site"), State("apppool")));
    }

    [Fact]
    public void Restart_StartsTheSiteAgain()
    {
        // The first start is not checked; it only brings the site up so a pid file exists.
        Run("start");
        var before = SitePid();
        Assert.Equal((0, "The local server is ready."), Run("restart"));
        // A different pid shows that restart replaced the running site process.
        Assert.NotEqual(before, SitePid());
    }

    [Theory]
    [InlineData("record", "Trusted local installation details are missing.")]
    [InlineData("folder", "does not match the installed server folder.")]
    [InlineData("pool", "application pool does not match.")]
    [InlineData("port", "web port does not match the trusted installation details.")]
    [InlineData("service", "Local server recovery failed.")]
    [InlineData("page", "The local server is not answering yet. Retry in a moment.")]
    public void Start_RefusesOrFails_WithItsFixedMessage(string broken, string fixedMessage)
    {
        // The text is read once before any edit, so each Replace works on the original
        // configuration.
        var config = File.ReadAllText(Config);
        if (broken == "record") File.Delete(TrustedInstallationReader.MetadataPath);
        if (broken == "folder") File.WriteAllText(Config, config.Replace("/www", "/other"));
        if (broken == "pool") File.WriteAllText(Config, config.Replace("applicationPool PelviFenCMSPool", "applicationPool DefaultAppPool"));
        if (broken == "port") File.WriteAllText(Config, config.Replace($":{port}:", $":{port + 1}:"));
        // Without this file, reading the service's Status throws InvalidOperationException. The
        // expected output is the generic failure text, not the exception message.
        if (broken == "service") File.Delete(ServiceFile("W3SVC"));
        if (broken == "page") File.Delete(Path.Combine(installRoot, "www", "install.php"));

        var (code, output) = Run("start");
        Assert.Equal(1, code);
        Assert.Contains(fixedMessage, output);
        // These four cases must refuse before changing anything, so every service, the site and
        // the pool are still stopped. The service and page cases may have started some parts, so
        // they skip this check.
        if (broken is "record" or "folder" or "pool" or "port")
        {
            Assert.All(Services, service => Assert.Equal("Stopped", File.ReadAllText(ServiceFile(service))));
            Assert.Equal(("Stopped", "Stopped"), (State("site"), State("apppool")));
        }
    }
}
