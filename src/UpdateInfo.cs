/*
 * An immutable update-check result whose availability, version and link feed the window's update
 * banner.
 */
namespace AlleLor.Installer;

public record UpdateInfo(bool Available, string? LatestVersion, string? Url, string? Notes);
