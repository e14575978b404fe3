/*
 * Names the four outcomes a resolve attempt can report.
 */
namespace AlleLor.Installer;

public enum ResolveOutcome { Ready, NoDataRoom, UnknownCode, Offline }
