/*
 * Checks whether a local object cache matches a fixed published catalog by file presence and exact
 * size, and records the outcome as a small JSON receipt. VerifyAsync tries an in-game location
 * first and falls back to a legacy cache folder, while VerifyCacheAsync checks one given cache
 * root; both run VerifyCore on a worker thread. VerifyCore takes the first candidate catalog whose
 * SHA-256 matches the identity, parses it once per identity into a process-wide cache, then counts
 * catalogued chunk files under two-character prefix folders. Directory links on the path yield
 * Partial instead of being followed. Earlier receipts are consulted only when the file check
 * itself says Installed, and a new receipt is written only when its content would change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Norrinix.Core;

/// Read-only verification against the published object catalog.
/// Presence and size are proven; BLAKE3 byte integrity is asserted by the download receipt.
public sealed class SharedInstallVerifier
{
    public const string Build = "++Fortnite+Release-32.11-CL-38202817";
    public const string TocName = "605487c64c456cf24d05aa514276c68df905f14a.iochunktoc";
    public const string TocSha256 = "2025bf9a5b07fa76e6d0f5691e897f4837e133e3800b4db2a91cf62ec9186b30";
    /// <summary>
    /// The default identity takes its Objects and Bytes from these, and a parsed catalog whose
    /// totals differ is rejected.
    /// </summary>
    public const int ExpectedFiles = 116152; public const long ExpectedBytes = 32697858128L;
    public const string ReceiptName = "NORRINIX-VERIFICA.json";
    const int ReceiptSchema = 1; const string CheckKind = "presence-and-size";
    /// <summary>
    /// Shared by all instances and keyed by the full identity string, so different identities never
    /// share a parsed catalog. Under concurrent first calls GetOrAdd may run the parser more than
    /// once, but only one result is kept.
    /// </summary>
    static readonly ConcurrentDictionary<string, Catalog> Catalogs = new(StringComparer.OrdinalIgnoreCase);
    readonly CatalogIdentity identity;
    readonly bool persistReceipt;

    /// <summary>
    /// Containers and ChunkIds are used only by ParseCatalog; Objects and Bytes also set the
    /// expected totals in every status and receipt.
    /// </summary>
    internal sealed record CatalogIdentity(string Sha256, string Build, int Containers, int ChunkIds, int Objects, long Bytes);
    public SharedInstallVerifier() : this(new CatalogIdentity(TocSha256, Build, 10, 120029, ExpectedFiles, ExpectedBytes)) { }
    /// <summary>
    /// With persistReceipt false, WriteReceipt returns at once and verification writes nothing.
    /// </summary>
    internal SharedInstallVerifier(CatalogIdentity identity, bool persistReceipt = true)
    {
        this.identity = identity;
        this.persistReceipt = persistReceipt;
    }

    /// <summary>
    /// This is the legacy root, not the in-game location that VerifyAsync tries first.
    /// </summary>
    public static string CachePathForGame(string gameRoot) => SharedLocator.Legacy(gameRoot).CacheRoot;
    public Task<SharedInstallStatus> VerifyAsync(string gameRoot, CancellationToken ct = default)
    {
        // Paths are resolved on the calling thread, so a malformed gameRoot throws from the call
        // itself rather than from the returned task.
        var gameFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        var inGame = SharedLocator.InGame(gameFull);
        var legacy = SharedLocator.Legacy(gameFull);
        // Order matters: VerifyCore uses the first candidate whose hash matches, so a copy under
        // Cloud wins over one inside the cache.
        var inGameToc = new[] { Path.Combine(gameFull, "Cloud", TocName), Path.Combine(inGame.IasRoot, TocName) };
        var legacyToc = new[] { Path.Combine(gameFull, "Cloud", TocName), Path.Combine(legacy.IasRoot, TocName), Path.Combine(gameFull, "runtime", "shared-downloader", "_app", "catalog", TocName) };
        return Task.Run(() => {
            SharedInstallStatus? inGameStatus = null;
            // An Installed in-game result is final; any other in-game result is kept for
            // comparison with the legacy one.
            if (SharedLocator.HasIasFolder(inGame)) { inGameStatus = VerifyCore(inGame, inGameToc, ct); if (inGameStatus.IsInstalled) return inGameStatus; }
            ct.ThrowIfCancellationRequested();
            // The legacy result wins when Installed or when no in-game folder was checked.
            // Otherwise a non-installed in-game result is preferred, e.g. in-game Partial and
            // legacy Missing returns the in-game Partial.
            if (Directory.Exists(legacy.CacheRoot)) { var legacyStatus = VerifyCore(legacy, legacyToc, ct); if (legacyStatus.IsInstalled || inGameStatus is null) return legacyStatus; }
            // Reached when neither location exists, or the legacy folder is absent; Missing is
            // reported against the in-game location.
            return inGameStatus ?? Result(SharedInstallState.Missing, inGame, "cache_missing");
        }, ct);
    }
    /// <summary>
    /// A supplied catalogPath is tried before the catalog copy inside the cache.
    /// </summary>
    public Task<SharedInstallStatus> VerifyCacheAsync(string cacheRoot, string? catalogPath = null, CancellationToken ct = default)
    {
        var root = Path.GetFullPath(cacheRoot);
        // Tagged Legacy, which also lets DownloaderReceiptMatches consult the downloader receipt
        // in this root.
        var location = new SharedLocation(SharedLayout.Legacy, root, root);
        var candidates = catalogPath is null
            ? new[] { Path.Combine(root, "ias", "fortnite", TocName) }
            : new[] { Path.GetFullPath(catalogPath), Path.Combine(root, "ias", "fortnite", TocName) };
        return Task.Run(() => VerifyCore(location, candidates, ct), ct);
    }

    SharedInstallStatus VerifyCore(SharedLocation location, string[] candidates, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var root = location.CacheRoot;
        if (!Directory.Exists(root)) return Result(SharedInstallState.Missing, location, "cache_missing");
        // Link check comes before anything is read; this early return writes no receipt.
        if (HasDirectoryLink(root)) return Result(SharedInstallState.Partial, location, "cache_link_not_supported");
        Catalog? catalog = null;
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase)) {
            ct.ThrowIfCancellationRequested();
            if (!File.Exists(candidate)) continue;
            try {
                var info = new FileInfo(candidate);
                // Empty files, files over 64 MiB and linked files are skipped without being read.
                if (info.Length <= 0 || info.Length > 64L * 1024 * 1024 || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                var bytes = File.ReadAllBytes(candidate);
                // Convert.ToHexString yields uppercase, so the comparison ignores case.
                if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(identity.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                var key = $"{identity.Sha256}:{identity.Build}:{identity.Containers}:{identity.ChunkIds}:{identity.Objects}:{identity.Bytes}";
                // A parse failure throws out of GetOrAdd, so nothing is cached for the key, the
                // catch below skips this candidate and the loop tries the next.
                catalog = Catalogs.GetOrAdd(key, _ => ParseCatalog(bytes, identity)); break;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OverflowException or ArgumentException) { }
        }
        // Unlike the link failures, a missing or invalid catalog still writes a receipt.
        if (catalog is null) { var rejected = Result(SharedInstallState.Partial, location, "catalog_missing_or_invalid"); WriteReceipt(location, rejected); return rejected; }
        int present = 0, invalid = 0; long presentBytes = 0; bool metadata = false;
        var chunks = location.ChunksRoot;
        if (HasDirectoryLink(chunks)) return Result(SharedInstallState.Partial, location, "cache_link_not_supported");
        // Only folders named by catalog prefixes are visited and only catalogued names counted, so
        // extra files never lower the result.
        foreach (var prefix in catalog.Prefixes) {
            ct.ThrowIfCancellationRequested();
            var folder = Path.Combine(chunks, prefix.Key); if (!Directory.Exists(folder)) continue;
            // A linked prefix folder is not read; it marks the metadata flag, which forces
            // Partial.
            if (HasDirectoryLink(folder)) { metadata = true; continue; }
            try {
                foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.iochunk", SearchOption.TopDirectoryOnly)) {
                    ct.ThrowIfCancellationRequested(); if (!prefix.Value.TryGetValue(file.Name, out var length)) continue;
                    // A linked file, a size mismatch (catalog 4096, file 4095) or a read error
                    // counts as invalid.
                    try { if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length != length) invalid++; else { present++; presentBytes += length; } } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { invalid++; }
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { metadata = true; }
        }
        ct.ThrowIfCancellationRequested();
        // Installed needs every object present, none invalid and no metadata problem; Missing
        // needs nothing found at all. Example: one object short with zero invalid gives Partial.
        var state = !metadata && present == identity.Objects && invalid == 0 ? SharedInstallState.Installed : present == 0 && invalid == 0 && !metadata ? SharedInstallState.Missing : SharedInstallState.Partial;
        // Both receipt flags are false unless the state is Installed.
        var status = new SharedInstallStatus(state, root, identity.Objects, present, invalid, identity.Bytes, presentBytes, state == SharedInstallState.Installed && DownloaderReceiptMatches(location), state == SharedInstallState.Installed && PreviousReceiptMatches(location), metadata ? "metadata_unreadable" : null, location.Layout);
        WriteReceipt(location, status); return status;
    }
    /// <summary>
    /// Used for early exits, with zero counts and both receipt flags false.
    /// </summary>
    SharedInstallStatus Result(SharedInstallState state, SharedLocation location, string? detail = null) => new(state, location.CacheRoot, identity.Objects, 0, 0, identity.Bytes, 0, false, false, detail, location.Layout);
    bool DownloaderReceiptMatches(SharedLocation location)
    {
        // Only the legacy layout has a downloader receipt here.
        if (location.Layout != SharedLayout.Legacy) return false;
        var path = Path.Combine(location.CacheRoot, "DOWNLOAD-COMPLETATO.json");
        // A missing field or wrong JSON type throws inside the check and ReadReceipt turns it into
        // false.
        return ReadReceipt(path, value =>
            Text(value, "build") == identity.Build && Text(value, "tocSha256").Equals(identity.Sha256, StringComparison.OrdinalIgnoreCase) &&
            Number(value, "verifiedFiles") == identity.Objects && Number(value, "totalFiles") == identity.Objects &&
            Number(value, "verifiedBytes") == identity.Bytes && Number(value, "totalBytes") == identity.Bytes &&
            Number(value, "errors") == 0 && Text(value, "integrity") == "BLAKE3-160 + encoded length for every object" &&
            DateTimeOffset.TryParse(Text(value, "completedUtc"), out _));
    }
    bool PreviousReceiptMatches(SharedLocation location)
    {
        // Reject malformed or over-sized state. Different roots/configuration are not installed proof.
        return ReadReceipt(Path.Combine(location.StateDirectory, ReceiptName), value =>
            Number(value, "schemaVersion") == ReceiptSchema && Text(value, "build") == identity.Build && Text(value, "tocSha256").Equals(identity.Sha256, StringComparison.OrdinalIgnoreCase) &&
            Text(value, "cacheRoot").Equals(ReceiptRoot(location), StringComparison.OrdinalIgnoreCase) && Number(value, "directoryCreatedUtcTicks") == Directory.GetCreationTimeUtc(location.CacheRoot).Ticks &&
            Number(value, "expectedFiles") == identity.Objects && Number(value, "expectedBytes") == identity.Bytes && Text(value, "state") == SharedInstallState.Installed.ToString() && Text(value, "checkKind") == CheckKind);
    }
    bool ReceiptUnchanged(string path, SharedLocation location, SharedInstallStatus status, long createdTicks)
    {
        // Compares every field WriteReceipt writes except updatedUtc, so a run with the same
        // outcome leaves the file untouched.
        return ReadReceipt(path, value =>
            Number(value, "schemaVersion") == ReceiptSchema && Text(value, "build") == identity.Build && Text(value, "tocSha256").Equals(identity.Sha256, StringComparison.Ordinal) &&
            Text(value, "cacheRoot").Equals(ReceiptRoot(location), StringComparison.Ordinal) && Text(value, "layout") == location.Layout.ToString() && Number(value, "directoryCreatedUtcTicks") == createdTicks &&
            Number(value, "expectedFiles") == identity.Objects && Number(value, "expectedBytes") == identity.Bytes &&
            Text(value, "state") == status.State.ToString() && Number(value, "presentFiles") == status.PresentFiles && Number(value, "invalidFiles") == status.InvalidFiles &&
            Number(value, "presentBytes") == status.PresentBytes && Text(value, "checkKind") == CheckKind);
    }
    /// <summary>
    /// Trailing separators are trimmed so the stored root compares equal whether or not the input
    /// ended with one.
    /// </summary>
    static string ReceiptRoot(SharedLocation location) => Path.GetFullPath(location.CacheRoot).TrimEnd(Path.DirectorySeparatorChar);

    static bool ReadReceipt(string path, Func<JsonElement, bool> check)
    {
        try {
            var info = new FileInfo(path);
            // Absent, over 16 KiB or linked receipts count as not matching.
            if (!info.Exists || info.Length > 16L * 1024 || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(path)); return check(document.RootElement);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException) { return false; }
    }
    /// <summary>
    /// A JSON null becomes empty text, so equality checks simply fail.
    /// </summary>
    static string Text(JsonElement value, string name) => value.GetProperty(name).GetString() ?? "";
    static long Number(JsonElement value, string name) => value.GetProperty(name).GetInt64();
    void WriteReceipt(SharedLocation location, SharedInstallStatus status)
    {
        if (!persistReceipt) return;
        // The unique temp name keeps concurrent writers from sharing a temp file.
        var path = Path.Combine(location.StateDirectory, ReceiptName); var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try {
            // Captured once and used both for the unchanged check and the stored value.
            var created = Directory.GetCreationTimeUtc(location.CacheRoot).Ticks;
            if (ReceiptUnchanged(path, location, status, created)) return;
            Directory.CreateDirectory(location.StateDirectory);
            var receipt = new { schemaVersion = ReceiptSchema, build = identity.Build, tocSha256 = identity.Sha256, cacheRoot = ReceiptRoot(location), layout = location.Layout.ToString(), directoryCreatedUtcTicks = created,
                expectedFiles = identity.Objects, expectedBytes = identity.Bytes, state = status.State.ToString(), presentFiles = status.PresentFiles, invalidFiles = status.InvalidFiles,
                presentBytes = status.PresentBytes, checkKind = CheckKind, updatedUtc = DateTimeOffset.UtcNow };
            // Writing to a temp file then moving it over the target means readers never see a
            // half-written receipt.
            File.WriteAllText(temp, JsonSerializer.Serialize(receipt)); File.Move(temp, path, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* derived state can skip work, never weaken verification */ }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
    static bool HasDirectoryLink(string path)
    {
        var current = new DirectoryInfo(Path.GetFullPath(path));
        // Walks from the path up to the root; nonexistent parts are skipped, so a missing path
        // returns true only if an existing ancestor is a link.
        while (current is not null) { if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) return true; current = current.Parent; }
        return false;
    }
    /// <summary>
    /// Maps each two-character name prefix to file names with the .iochunk suffix and their
    /// expected byte lengths.
    /// </summary>
    sealed record Catalog(Dictionary<string, Dictionary<string, long>> Prefixes);
    static Catalog ParseCatalog(byte[] bytes, CatalogIdentity spec)
    {
        // The strict UTF-8 decoder throws on invalid bytes; that exception derives from
        // ArgumentException, which VerifyCore catches.
        using var stream = new MemoryStream(bytes, false); using var reader = new BinaryReader(stream, new UTF8Encoding(false, true));
        void Require(bool ok) { if (!ok) throw new InvalidDataException("IAS catalog mismatch"); }
        // Bounds are checked against the remaining stream before reading, so a corrupt count
        // throws rather than allocating a large buffer.
        byte[] Take(int n) { if (n < 0 || n > stream.Length - stream.Position) throw new InvalidDataException("IAS catalog bounds"); var result = reader.ReadBytes(n); if (result.Length != n) throw new InvalidDataException("IAS catalog truncated"); return result; }
        // A positive length counts UTF-8 bytes including one zero terminator; a negative one
        // counts UTF-16 characters. Example: -5 reads 10 bytes, requires the last two to be zero
        // and decodes 8 bytes. int.MinValue is rejected before Math.Abs, which would overflow on
        // it.
        string Str() { int raw = reader.ReadInt32(); if (raw == 0) return ""; if (raw == int.MinValue || Math.Abs(raw) > 100_000) throw new InvalidDataException("IAS string bounds"); var value = Take(raw > 0 ? raw : checked((-raw) * 2)); var terminator = raw > 0 ? 1 : 2; if (value[^1] != 0 || (terminator == 2 && value[^2] != 0)) throw new InvalidDataException("IAS string terminator"); Encoding encoding = raw > 0 ? new UTF8Encoding(false, true) : new UnicodeEncoding(false, false, true); return encoding.GetString(value, 0, value.Length - terminator); }

        // The header must match fixed values exactly; the eight bytes after it are skipped.
        Require(reader.ReadUInt64() == 8029465572437749348UL && reader.ReadUInt32() == 9 && reader.ReadUInt32() == 1 && reader.ReadUInt32() == 65536 && Str() == "Oodle" && Str() == "ias/fortnite"); Take(8);
        Require(Str() == spec.Build && Str() == "Win64" && reader.ReadUInt32() == spec.Containers);
        var objects = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase); var chunks = new HashSet<string>(StringComparer.Ordinal);
        // Each entry gives a 20-byte name stored as lowercase hex, a 12-byte id whose last byte
        // must be 2, 3 or 6, and a length from 1 up to just under 512 MiB. A repeated name must
        // repeat its length and counts once. A length table whose byte size exceeds int range
        // throws OverflowException.
        for (int container = 0; container < spec.Containers; container++) { Take(8); Str(); Str(); uint count = reader.ReadUInt32(); Require(count is > 0 and < 200_000); for (uint i = 0; i < count; i++) { var name = Convert.ToHexString(Take(20)).ToLowerInvariant(); var id = Take(12); Take(8); var length = reader.ReadUInt64(); Take(8); Require(id[11] is 2 or 3 or 6 && length is > 0 and < 536870912); Require(!objects.TryGetValue(name, out var previous) || previous == (long)length); objects[name] = (long)length; chunks.Add(Convert.ToHexString(id)); } Take(checked((int)reader.ReadUInt32() * 4)); Take(checked((int)reader.ReadUInt32() * 4)); Take(20); reader.ReadByte(); }
        // Two trailing zero values must end the stream exactly, and distinct ids, object count and
        // byte total must all equal the identity.
        Require(reader.ReadUInt32() == 0 && reader.ReadUInt32() == 0 && stream.Position == stream.Length && chunks.Count == spec.ChunkIds && objects.Count == spec.Objects && objects.Values.Sum() == spec.Bytes);
        var prefixes = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        // Example: object "ab12…" is stored under prefix "ab" as "ab12….iochunk"; names are
        // already unique, so Add never collides.
        foreach (var (name, length) in objects) { var prefix = name[..2]; if (!prefixes.TryGetValue(prefix, out var values)) prefixes[prefix] = values = new(StringComparer.OrdinalIgnoreCase); values.Add(name + ".iochunk", length); }
        return new Catalog(prefixes);
    }
}
