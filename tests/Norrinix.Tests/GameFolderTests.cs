/*
 * Tests two readers of a game folder. GameFolderLocator takes a selected folder and finds a game
 * copy below, inside or beside it, then classifies that copy by its executable and its
 * Build.version text. It also finds a saved folder again after it moved and spots a shared cache
 * placed inside the game. SharedInstallVerifier reads a binary catalog from the game's Cloud
 * folder, checks the cache's chunk files against it and writes a receipt. Both classes work in a
 * TestFolder removed on Dispose, and Game builds the minimal copy both use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Norrinix.Core;

namespace Norrinix.Tests;

public class GameFolderTests : IDisposable
{
    private readonly TestFolder folder = new();

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// Game writes a 64-byte executable, so 64 as the only known size lets these copies match.
    /// </summary>
    private static readonly GameLocatorOptions Options = new(KnownExecutableSizes: [64]);

    /// <summary>A copy of the game at this folder: the executable and, unless null, this Build.version text.</summary>
    internal static string Game(string root, string? buildVersion = """{"Changelist":38202817,"BranchName":"++Fortnite+Release-32.11"}""")
    {
        var exe = Path.Combine(root, "FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllBytes(exe, new byte[64]);
        // Passing null leaves Engine/Build absent, which is how the missing-version case is made.
        if (buildVersion is not null)
        {
            Directory.CreateDirectory(Path.Combine(root, "Engine", "Build"));
            File.WriteAllText(Path.Combine(root, "Engine", "Build", "Build.version"), buildVersion);
        }
        return root;
    }

    /// <summary>
    /// The collection expression puts the test root before the parts so Path.Combine gets a single
    /// array.
    /// </summary>
    private string Under(params string[] parts) => Path.Combine([folder.Path, .. parts]);

    [Fact]
    public async Task SupportedCopyOneLevelBelowTheSelectionIsFound()
    {
        // The copy sits one folder below the selection, so the result is Found with Corrected set
        // and the root moved down a level.
        var root = Game(Under("Games", "Fortnite"));

        var result = await GameFolderLocator.LocateAsync(Under("Games"), Options);

        Assert.Equal(GameLocateStatus.Found, result.Status);
        Assert.Equal(root, result.GameRoot);
        Assert.True(result.Corrected);
        Assert.Equal(GameCandidateKind.SupportedCanonical, result.Game!.Kind);
        Assert.Equal(CoreText.LocateFound(root), result.Message);
    }

    [Fact]
    public async Task WrongVersionIsReportedWithItsBuild()
    {
        // A copy whose branch and changelist differ is still found, but it is reported as
        // WrongVersion with branch and CL quoted in the message.
        Game(Under("Old"), """{"Changelist":123,"BranchName":"++Fortnite+Release-4.5"}""");

        var result = await GameFolderLocator.LocateAsync(Under("Old"), Options);

        Assert.Equal(GameLocateStatus.WrongVersion, result.Status);
        Assert.Contains("++Fortnite+Release-4.5 CL 123", result.Message);
    }

    [Fact]
    public async Task CopyWithoutAUsableBuildVersionIsIncomplete()
    {
        // Three ways to lack a version: no Build.version file, text that is not JSON, and JSON
        // with a branch but no Changelist. Each one is Incomplete and carries its own detail text.
        foreach (var (text, detail) in new[]
        {
            ((string?)null, CoreText.BuildVersionMissing),
            ("{ not json", CoreText.BuildVersionUnreadable),
            ("""{"BranchName":"++Fortnite+Release-32.11"}""", CoreText.BuildVersionNoVersion),
        })
        {
            // A GUID folder gives each case its own copy.
            var root = Game(Under(Guid.NewGuid().ToString("N")), text);
            var result = await GameFolderLocator.LocateAsync(root, Options);
            Assert.Equal(GameLocateStatus.Incomplete, result.Status);
            Assert.Equal(CoreText.LocateIncomplete(root, detail), result.Message);
        }
    }

    [Fact]
    public async Task SelectionInsideTheGameIsWalkedUp()
    {
        var root = Game(Under("Fortnite"));

        // Selecting the Binaries folder inside the copy walks up to the copy's root and reports
        // that the choice was a subfolder.
        var result = await GameFolderLocator.LocateAsync(Path.Combine(root, "FortniteGame", "Binaries"), Options);

        Assert.Equal(root, result.GameRoot);
        Assert.Equal(CoreText.LocateFromSubfolder(root), result.Message);
    }

    [Fact]
    public async Task CopyBesideTheSelectionIsFound()
    {
        var root = Game(Under("Fortnite"));
        // The selected Downloads folder holds no game, so the copy is found in its sibling folder
        // and the message says it was beside the selection.
        Directory.CreateDirectory(Under("Downloads"));

        var result = await GameFolderLocator.LocateAsync(Under("Downloads"), Options);

        Assert.Equal(root, result.GameRoot);
        Assert.Equal(CoreText.LocateBeside(root), result.Message);
    }

    [Fact]
    public async Task MissingOrRelativeSelectionIsRefused()
    {
        // These calls use the default options. A missing absolute path is SelectionMissing, while
        // a relative path is refused as Unsupported.
        Assert.Equal(GameLocateStatus.SelectionMissing, (await GameFolderLocator.LocateAsync(Under("nowhere"))).Status);
        Assert.Equal(GameLocateStatus.Unsupported, (await GameFolderLocator.LocateAsync("Games/Fortnite")).Status);
    }

    [Fact]
    public async Task SavedFolderThatMovedIsFoundAgain()
    {
        // Only the new location exists, and the saved Old path is gone. A saved path that still
        // holds the game gives null, meaning there is nothing to relocate.
        var moved = Game(Under("Library", "New", "Fortnite"));

        var result = await GameFolderLocator.RelocateSavedAsync(Under("Library", "Old", "Fortnite"), Options);

        Assert.Equal(moved, result!.GameRoot);
        Assert.Null(await GameFolderLocator.RelocateSavedAsync(moved, Options));
    }

    [Fact]
    public void SharedCacheInsideTheGameFolderIsMisplaced()
    {
        var root = Game(Under("Fortnite"));
        Assert.Null(GameFolderLocator.FindMisplacedShared(root));
        // The legacy place beside the game is where it belongs, not misplaced.
        Directory.CreateDirectory(Under(SharedLocator.LegacyFolderName, "ias", "fortnite"));
        Assert.Null(GameFolderLocator.FindMisplacedShared(root));

        // The same folder name inside the game root is the misplaced case, created with the same
        // ias/fortnite subfolders as the folder beside the game.
        var misplaced = Path.Combine(root, SharedLocator.LegacyFolderName);
        Directory.CreateDirectory(Path.Combine(misplaced, "ias", "fortnite"));

        Assert.Equal(misplaced, GameFolderLocator.FindMisplacedShared(root));
        // The expected message names the misplaced folder, the ias folder inside the game, the
        // folder name, the game's parent folder and the place beside the game.
        Assert.Equal(CoreText.MisplacedShared(misplaced, Path.Combine(root, "ias"), SharedLocator.LegacyFolderName,
            folder.Path, Under(SharedLocator.LegacyFolderName), true), GameFolderLocator.MisplacedSharedMessage(root, misplaced));
    }
}

/// <summary>
/// Checks SharedInstallVerifier against a catalog built here and chunk files written at chosen
/// lengths.
/// </summary>
public class SharedVerifierTests : IDisposable
{
    private readonly TestFolder folder = new();

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// Name is the hex of 20 random bytes. It is written raw into the catalog and also names the
    /// chunk file. Length is the size the verifier expects that file to have.
    /// </summary>
    private sealed record Chunk(string Name, long Length);

    /// <summary>A catalog in the format SharedInstallVerifier parses, with one container holding these objects.</summary>
    private static byte[] Catalog(string build, IReadOnlyList<Chunk> chunks)
    {
        // Strings are written as a 32-bit byte count followed by their UTF-8 bytes and a
        // terminating zero. Each chunk entry is its raw name bytes, a 12-byte id whose first byte
        // is the chunk's index, and its length as a 64-bit value between zero-filled fields.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        void Str(string value) { var bytes = Encoding.UTF8.GetBytes(value + "\0"); writer.Write(bytes.Length); writer.Write(bytes); }
        writer.Write(8029465572437749348UL); writer.Write(9u); writer.Write(1u); writer.Write(65536u);
        Str("Oodle"); Str("ias/fortnite"); writer.Write(new byte[8]);
        Str(build); Str("Win64"); writer.Write(1u);
        writer.Write(new byte[8]); Str("container"); Str("pak"); writer.Write((uint)chunks.Count);
        for (var i = 0; i < chunks.Count; i++)
        {
            writer.Write(Convert.FromHexString(chunks[i].Name));
            var id = new byte[12]; id[0] = (byte)i; id[11] = 2;
            writer.Write(id); writer.Write(new byte[8]); writer.Write((ulong)chunks[i].Length); writer.Write(new byte[8]);
        }
        writer.Write(0u); writer.Write(0u); writer.Write(new byte[20]); writer.Write((byte)0);
        writer.Write(0u); writer.Write(0u);
        return stream.ToArray();
    }

    private (SharedInstallVerifier Verifier, string Game, SharedLocation Cache, List<Chunk> Chunks) Setup()
    {
        // Three chunks of 10, 11 and 12 bytes with random names, 33 bytes in all.
        var chunks = Enumerable.Range(0, 3).Select(i => new Chunk(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)), 10 + i)).ToList();
        var catalog = Catalog("++Test-CL-1", chunks);
        var game = GameFolderTests.Game(Path.Combine(folder.Path, "Fortnite"));
        Directory.CreateDirectory(Path.Combine(game, "Cloud"));
        File.WriteAllBytes(Path.Combine(game, "Cloud", SharedInstallVerifier.TocName), catalog);
        // The identity pins the catalog's SHA-256 and build, gives the chunk count twice, and
        // gives the 33-byte total.
        var identity = new SharedInstallVerifier.CatalogIdentity(Convert.ToHexString(SHA256.HashData(catalog)),
            "++Test-CL-1", 1, chunks.Count, chunks.Count, chunks.Sum(c => c.Length));
        // The cache is placed inside the game folder, the layout the status is later expected to
        // report.
        return (new SharedInstallVerifier(identity), game, SharedLocator.InGame(game), chunks);
    }

    private static void Put(SharedLocation cache, Chunk chunk, long length)
    {
        // Chunk files go in a subfolder named by the first two hex characters, for example name
        // 3fa0… goes to 3f/3fa0….iochunk.
        var directory = Path.Combine(cache.ChunksRoot, chunk.Name[..2]);
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(Path.Combine(directory, chunk.Name + ".iochunk"), new byte[length]);
    }

    [Fact]
    public async Task CompleteCacheIsInstalledAndLeavesAReceipt()
    {
        var (verifier, game, cache, chunks) = Setup();
        // All three chunks are written at their exact lengths, which should give Installed with 33
        // present bytes.
        foreach (var chunk in chunks) Put(cache, chunk, chunk.Length);

        var status = await verifier.VerifyAsync(game);

        Assert.Equal(SharedInstallState.Installed, status.State);
        Assert.Equal(SharedLayout.InGame, status.Layout);
        Assert.Equal(chunks.Sum(c => c.Length), status.PresentBytes);
        using var receipt = JsonDocument.Parse(File.ReadAllText(Path.Combine(cache.StateDirectory, SharedInstallVerifier.ReceiptName)));
        Assert.Equal("Installed", receipt.RootElement.GetProperty("state").GetString());
    }

    [Fact]
    public async Task FileOfTheWrongSizeMakesItPartialAndNoFilesMissing()
    {
        var (verifier, game, cache, chunks) = Setup();
        Directory.CreateDirectory(cache.ChunksRoot);
        // With the chunk folder present but empty, the state is Missing.
        Assert.Equal(SharedInstallState.Missing, (await verifier.VerifyAsync(game)).State);

        Put(cache, chunks[0], chunks[0].Length);
        // One chunk is correct, one is a byte too long, and the third is never written. The result
        // is one present file, one invalid file, and the state Partial.
        Put(cache, chunks[1], chunks[1].Length + 1);
        var status = await verifier.VerifyAsync(game);

        Assert.Equal(SharedInstallState.Partial, status.State);
        Assert.Equal((1, 1), (status.PresentFiles, status.InvalidFiles));
    }
}
