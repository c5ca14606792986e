using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace Norrinix.Core;

public sealed class LocalStore {
  public static readonly TimeSpan LogRetention = TimeSpan.FromDays(14);

  public string DirectoryPath { get; }

  /// <summary>True when the Documents home could not be used this run; a later run checks it again.</summary>
  public bool UsingFallback { get; }

  /// <summary>Documents root — visible to the player; LocalApplicationData keeps the old home as a source.</summary>
  public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Norrinix");

  /// <summary>Inside the local application data location: used only when Documents is unusable.</summary>
  public static string FallbackDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norrinix", "data");

  public string LogDirectory => Path.Combine(DirectoryPath, "log");

  private const string MigrationMarker = ".migration-v1";
  internal const string FallbackMarker = ".fallback-active";

  public LocalStore(string? directory = null, string? legacyDirectory = null, string? fallbackDirectory = null) {
    // Explicit directory keeps tests and custom profiles out of automatic recovery.
    string primary = directory ?? DefaultDirectory;
    // A caller-supplied directory gets no automatic fallback; only an explicit fallbackDirectory
    // enables recovery for it.
    string? fallback = fallbackDirectory ?? (directory is null ? FallbackDirectory : null);
    Exception? storageFailure = null;
    try {
      PrepareDirectory(primary);
      DirectoryPath = Path.GetFullPath(primary);
    } catch (Exception ex) when (fallback is not null && IsStorageFailure(ex)) {
      // Open or write failure alone triggers recovery: never copy, move or modify the broken home.
      storageFailure = ex;
      // If the fallback cannot be prepared either, the exception leaves the constructor and no
      // store exists.
      PrepareDirectory(fallback);
      DirectoryPath = Path.GetFullPath(fallback);
      UsingFallback = true;
    }
    List<string> sources = [];
    bool priorCompletedHistory = false;
    // While the fallback profile is active, the unusable Documents home is still read as a
    // migration source; if it had already migrated, the legacy home is not read again.
    if (UsingFallback && Path.IsPathFullyQualified(primary)) {
      sources.Add(Path.GetFullPath(primary));
      // A migration marker in the unusable home means the legacy folder was already taken in once,
      // so it is skipped below.
      priorCompletedHistory = File.Exists(Path.Combine(primary, MigrationMarker));
    }
    string? legacy = legacyDirectory
      ?? (directory is null ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norrinix") : null);
    if (legacy is not null && !priorCompletedHistory && Path.IsPathFullyQualified(legacy)) sources.Add(Path.GetFullPath(legacy));
    // Drops any source equal to the active home, compared case-insensitively, so a profile never
    // migrates into itself.
    sources.RemoveAll(source => source.Equals(DirectoryPath, StringComparison.OrdinalIgnoreCase));
    if (sources.Count > 0) {
      try { Migrate(sources); } catch (Exception ex) when (IsStorageFailure(ex)) {
        // A failed migration is logged and startup continues with whatever was copied.
        RecordError("store_migration", ex);
      }
    }
    if (storageFailure is not null) {
      // Logged only now, into the active directory, after the migration has had a chance to bring
      // old logs over.
      RecordEvent("store_fallback", ErrorFields("documents", storageFailure));
    }
    if (UsingFallback) {
      MarkFallbackActive();
    } else if (fallback is not null) {
      // The preferred home became usable: copy valid saved state back and retire the
      // temporary profile; keep it whenever anything about the home is untrustworthy.
      ReturnFromFallback(fallback);
    }
    // Runs after migration, so logs copied from old homes are aged out too.
    PruneLogs(DateTime.Now);
  }

  private void MarkFallbackActive() {
    try {
      // Marks the profile currently carrying saved state, so a later run heals once
      // Documents becomes available; existing marker keeps its original reason.
      string marker = Path.Combine(DirectoryPath, FallbackMarker);
      if (!File.Exists(marker)) AtomicWrite(marker,
        System.Text.Encoding.UTF8.GetBytes("Fallback " + DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
    } catch (Exception ex) when (IsStorageFailure(ex)) {
      RecordError("store_fallback_marker", ex);
    }
  }

  private void ReturnFromFallback(string fallback) {
    try {
      if (!Path.IsPathFullyQualified(fallback)) return;
      string source = Path.GetFullPath(fallback);
      // `fallback` and `DirectoryPath` are caller-supplied: collapsing one into the other would roll the session file back from itself.
      if (source.Equals(DirectoryPath, StringComparison.OrdinalIgnoreCase)) return;
      // Only a profile that still carries its marker is restored; without it, this run never
      // touches the fallback.
      if (!File.Exists(Path.Combine(source, FallbackMarker))) return;
      // A reparse point keeps every later write outside its own tree; leave that recovery profile alone.
      if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) return;
      // The fallback's session is authoritative: a missing one removes the stale home session.
      string sessionSource = Path.Combine(source, "session.dat");
      string settingsSource = Path.Combine(source, "settings.json");
      string sessionTarget = Path.Combine(DirectoryPath, "session.dat");
      if (File.Exists(sessionSource)) AtomicWrite(sessionTarget, File.ReadAllBytes(sessionSource));
      else if (File.Exists(sessionTarget)) File.Delete(sessionTarget);
      if (File.Exists(settingsSource)) AtomicWrite(Path.Combine(DirectoryPath, "settings.json"), File.ReadAllBytes(settingsSource));
      // Marker first, so a crash during cleanup never restores this profile again.
      File.Delete(Path.Combine(source, FallbackMarker));
      foreach (string leftover in new[] { "session.dat", "settings.json", MigrationMarker }) {
        try { File.Delete(Path.Combine(source, leftover)); } catch (Exception ex) when (IsStorageFailure(ex)) {
          RecordError("store_fallback_cleanup", ex);
        }
      }
      RecordEvent("store_fallback_returned");
    } catch (Exception ex) when (IsStorageFailure(ex)) {
      RecordError("store_fallback_return", ex);
    }
  }

  private static void PrepareDirectory(string path) {
    if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
      throw new DirectoryNotFoundException(CoreText.DataFolderUnavailable);
    Directory.CreateDirectory(path);
    // A real create-then-delete probe: Directory.Exists alone misses an ACL that still grants reads.
    using (FileStream probe = new(Path.Combine(path, $".write-probe-{Guid.NewGuid():N}.tmp"),
      FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
  }

  // The failures a missing, read-only or redirected Documents folder can produce.
  private static bool IsStorageFailure(Exception ex) => ex is IOException or UnauthorizedAccessException
    or ArgumentException or NotSupportedException or System.Security.SecurityException;

  private void Migrate(IReadOnlyList<string> sources) {
    string marker = Path.Combine(DirectoryPath, MigrationMarker);
    // Once marked, sources are never read again, even if they change later.
    if (File.Exists(marker)) return;
    foreach (string source in sources) {
      try {
        // CopyIfAbsent never overwrites, so the first/newest sources win and nothing is deleted:
        // an older install cannot clobber an already-migrated account or name.
        foreach (string file in new[] { "session.dat", "settings.json" }) {
          CopyIfAbsent(Path.Combine(source, file), Path.Combine(DirectoryPath, file));
        }
        string sourceLog = Path.Combine(source, "log");
        if (Directory.Exists(sourceLog)) {
          Directory.CreateDirectory(LogDirectory);
          foreach (string file in Directory.EnumerateFiles(sourceLog, "*.log", SearchOption.TopDirectoryOnly)) {
            CopyIfAbsent(file, Path.Combine(LogDirectory, Path.GetFileName(file)));
          }
        }
      } catch (Exception ex) when (IsStorageFailure(ex)) {
        RecordError("store_migration", ex);
      }
    }
    // The marker is written even after a partial or empty copy, so the sources are never read again.
    AtomicWrite(marker, System.Text.Encoding.UTF8.GetBytes("Migrated " + DateTimeOffset.UtcNow.ToString("O")));
  }

  private static void CopyIfAbsent(string source, string destination) {
    if (!File.Exists(source) || File.Exists(destination)) return;
    // A unique staging name keeps concurrent copies of the same file from colliding.
    string temporary = destination + ".migrate-" + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.Copy(source, temporary, overwrite: false);
      try { File.Move(temporary, destination, overwrite: false); }
      // Current data stays authoritative if it appeared while the old copy was staged.
      catch (IOException) when (File.Exists(destination)) { }
    } finally {
      // Removes the staged copy after a failed copy or a lost move race.
      if (File.Exists(temporary)) File.Delete(temporary);
    }
  }

  // Only the launcher's own dated files are touched, so sessions and other data live.
  internal int PruneLogs(DateTime now) {
    int removed = 0;
    try {
      if (!Directory.Exists(LogDirectory) || (File.GetAttributes(LogDirectory) & FileAttributes.ReparsePoint) != 0) return 0;
      DateTime cutoff = now - LogRetention;
      foreach (FileInfo file in new DirectoryInfo(LogDirectory).EnumerateFiles("launcher-*.log", SearchOption.TopDirectoryOnly)) {
        try {
          // A "*.log" pattern can also match longer extensions through short-name matching on
          // Windows, so the extension is checked again.
          if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || !file.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue;
          Match match = Regex.Match(file.Name, @"^launcher-([0-9]{8})\.log\z", RegexOptions.IgnoreCase);
          // A dated file counts as last written at the midnight after its day: with 14 days of
          // retention, the file for day D survives until the start of D+15. Names that do not
          // match fall back to the file's last write time.
          DateTime stamp = match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day) ? day.AddDays(1) : file.LastWriteTime;
          if (stamp >= cutoff) continue;
          file.Delete();
          removed++;
        } catch (Exception ex) when (IsStorageFailure(ex)) { }
      }
    } catch (Exception ex) when (IsStorageFailure(ex)) { }
    return removed;
  }

  // Serializes appends to the daily log file.
  private static readonly object LogGate = new();

  public void RecordEvent(string name) => RecordEvent(name, Array.Empty<KeyValuePair<string, string>>());

  public void RecordEvent(string name, IReadOnlyList<KeyValuePair<string, string>> fields) {
    // Names that are too long or use other characters are dropped silently, not logged under a
    // changed name.
    if (name.Length > 80 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) return;
    StringBuilder line = new StringBuilder(DateTimeOffset.Now.ToString("O")).Append(' ').Append(name);
    // Only the first 32 fields are considered; keys outside lowercase letters, digits and
    // underscores, or longer than 24, are skipped.
    foreach (KeyValuePair<string, string> pair in fields.Take(32)) {
      (string key, string value) = pair;
      if (key.Length is 0 or > 24 || key.Any(c => !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '_')) continue;
      line.Append(' ').Append(key).Append('=').Append(SafeLogValue(value));
    }
    try {
      lock (LogGate) {
        Directory.CreateDirectory(LogDirectory);
        // The file is chosen by the local date at write time, so lines after midnight go to the
        // next day's file.
        File.AppendAllText(Path.Combine(LogDirectory, "launcher-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"), line.Append(Environment.NewLine).ToString());
      }
    } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }

  public void RecordError(string area, Exception ex, int? httpStatus = null)
    => RecordEvent("error", ErrorFields(area, ex, httpStatus));

  public static IReadOnlyList<KeyValuePair<string, string>> ErrorFields(string area, Exception ex,
    int? httpStatus = null) {
    // An explicit status wins over the one carried by an HttpRequestException; with neither,
    // "http" is written as "-".
    int? status = httpStatus ?? ((ex as HttpRequestException)?.StatusCode is { } code ? (int)code : (int?)null);
    Exception root = ex;
    while (root.InnerException is not null) root = root.InnerException;
    return [
      new KeyValuePair<string, string>("area", area),
      new KeyValuePair<string, string>("type", ex.GetType().Name),
      new KeyValuePair<string, string>("hresult", ex.HResult.ToString("X8", CultureInfo.InvariantCulture)),
      new KeyValuePair<string, string>("http", status?.ToString(CultureInfo.InvariantCulture) ?? "-"),
      new KeyValuePair<string, string>("inner", ReferenceEquals(root, ex) ? "-" : root.GetType().Name)
    ];
  }

  // Allow-list a generous charset instead of character offsets: this protects the
  // local file even if a token format ever changed, and keeps log lines one-per-line.
  public static string SafeLogValue(string? value) {
    if (string.IsNullOrEmpty(value)) return "-";
    // Values are cut to 96 characters and every character outside the list becomes '_': "a b\nc"
    // is written as "a_b_c".
    string clipped = value.Length > 96 ? value[..96] : value;
    return string.Create(clipped.Length, clipped, static (span, source) => {
      for (int index = 0; index < source.Length; index++) {
        char character = source[index];
        span[index] = char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.' or ',' or '+'
          ? character : '_';
      }
    });
  }

  public LauncherSettings LoadSettings() {
    try {
      // A file holding JSON null yields default settings, as a missing or unreadable file does.
      return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path.Combine(DirectoryPath, "settings.json")), JsonDefaults.Web) ?? new LauncherSettings();
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
      return new LauncherSettings();
    }
  }

  public void SaveSettings(LauncherSettings settings) => AtomicWrite(Path.Combine(DirectoryPath, "settings.json"), JsonSerializer.SerializeToUtf8Bytes(settings, JsonDefaults.Web));

  public Tokens? LoadTokens() {
    try {
      byte[] encrypted = File.ReadAllBytes(Path.Combine(DirectoryPath, "session.dat"));
      // Missing file, failed decryption or bad JSON all mean no saved session.
      return JsonSerializer.Deserialize<Tokens>(Dpapi.Unprotect(encrypted), JsonDefaults.Web);
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) {
      return null;
    }
  }

  public void SaveTokens(Tokens? tokens) {
    try {
      string path = Path.Combine(DirectoryPath, "session.dat");
      if (tokens is null) {
        if (File.Exists(path)) File.Delete(path);
        return;
      }
      byte[] json = JsonSerializer.SerializeToUtf8Bytes(tokens, JsonDefaults.Web);
      try {
        AtomicWrite(path, Dpapi.Protect(json));
      } finally {
        // Clears the plaintext token JSON whether or not encryption and writing succeed.
        CryptographicOperations.ZeroMemory(json);
      }
    } catch (Exception ex) {
      try {
        RecordEvent("store_save_failed", ErrorFields(tokens is null ? "session_delete" : "session", ex));
      } catch (Exception) {
        // Logging must never hide the storage failure from the caller.
      }
      // The caller must not take a session as saved or removed when the file was left as it was.
      throw new InvalidOperationException(CoreText.DataFolderUnavailable, ex);
    }
  }

  public static void AtomicWrite(string path, byte[] contents) {
    // Writes a sibling staging file, then replaces the target in one rename.
    string temp = path + ".tmp";
    using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
      stream.Write(contents);
      // Flushes to disk before the rename, so the target is never replaced by a file whose data is
      // not yet written.
      stream.Flush(flushToDisk: true);
    }
    // Overwrites any existing target in one rename, so readers see the old or the new contents,
    // never a partial file.
    File.Move(temp, path, overwrite: true);
  }
}

public static class Dpapi {
  [StructLayout(LayoutKind.Sequential)]
  private struct Blob {
    public int Length;
    public nint Data;
  }

  [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, uint flags, out Blob output);

  [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, uint flags, out Blob output);

  [DllImport("kernel32.dll")]
  private static extern nint LocalFree(nint memory);

  public static byte[] Protect(byte[] data) => Transform(data, true);
  public static byte[] Unprotect(byte[] data) => Transform(data, false);

  private static byte[] Transform(byte[] data, bool protect) {
    Blob input = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
    try {
      Marshal.Copy(data, 0, input.Data, data.Length);
      bool ok = protect
        ? CryptProtectData(ref input, "Norrinix", nint.Zero, nint.Zero, nint.Zero, 0x1, out Blob output)
        : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 0x1, out output);
      // The Win32 error is read right after the call, before other calls can overwrite it.
      if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());
      try {
        byte[] result = new byte[output.Length];
        Marshal.Copy(output.Data, result, 0, result.Length);
        return result;
      } finally {
        // The output buffer is allocated by the system with LocalAlloc, so it is released with
        // LocalFree, not Marshal.
        LocalFree(output.Data);
      }
    } finally {
      // Clears the unmanaged copy of the input before freeing it, so plaintext does not linger in
      // freed memory.
      Marshal.Copy(new byte[data.Length], 0, input.Data, data.Length);
      Marshal.FreeHGlobal(input.Data);
    }
  }
}
