/*
 * What FiveMService.Detect found: whether FiveM is installed, its FiveM.exe, its edition
 * (enhanced, legacy or unknown) and whether that edition's link handler runs this same executable.
 */
namespace PritaZo.Services;

public sealed record ClientInstallation(bool Installed, string? Path, string Edition, bool ProtocolRegistered);
