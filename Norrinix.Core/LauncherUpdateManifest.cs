/*
 * Update description fields, read from JSON and checked by SignedLauncherUpdate.
 */
namespace Norrinix.Core;

public sealed record LauncherUpdateManifest(string? Version, string? Url, string? Sha256, long Size, string? Signature);
