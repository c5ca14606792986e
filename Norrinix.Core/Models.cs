/*
 * Shared JSON options for saved settings and session data, plus the user identity record.
 */
using System.Text.Json;

namespace Norrinix.Core;

public static class JsonDefaults {
  /// <summary>
  /// Web defaults write camelCase property names and read them case-insensitively.
  /// </summary>
  public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

public sealed record UserIdentity(
  string Id,
  string DiscordId,
  string DisplayName,
  string? AvatarUrl);
