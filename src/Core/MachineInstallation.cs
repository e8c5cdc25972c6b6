/*
 * The machine installation record that the desktop installer writes.
 */
namespace PelviFen.Desktop.Core;

/// <summary>
/// Read from installation.json by System.Text.Json under these property names.
/// </summary>
public sealed record MachineInstallation(int SchemaVersion, string InstallRoot, int WebPort);
