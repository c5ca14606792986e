/*
 * Turns downloaded update JSON into a verified LauncherUpdateManifest and decides whether it is
 * newer. ReadAndVerify caps the input size, deserializes, validates version, hash, size and URL,
 * then checks an ECDSA signature over the text from Payload, using the pinned LauncherTrust key
 * unless a base64 key is passed. ValidateUrl limits downloads to one HTTPS host under /downloads/,
 * and IsNewer compares through SemanticVersion.
 */
namespace Norrinix.Core;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class SignedLauncherUpdate
{
    /// <summary>
    /// The signed text is a fixed header, then version, URL, lowercased hash and invariant-culture
    /// size, each ending in a newline; changing this layout invalidates every existing signature.
    /// </summary>
    public static byte[] Payload(LauncherUpdateManifest manifest)
        => Encoding.UTF8.GetBytes($"Norrinix Launcher Update v1\n{manifest.Version}\n{manifest.Url}\n{manifest.Sha256!.ToLowerInvariant()}\n{manifest.Size.ToString(CultureInfo.InvariantCulture)}\n");

    public static LauncherUpdateManifest ReadAndVerify(string json, string? publicKey = null)
    {
        // Caps UTF-8 bytes, not characters, at 16 KiB before any parsing.
        if (Encoding.UTF8.GetByteCount(json) > 16 * 1024)
        {
            throw new InvalidDataException(CoreText.UpdateDescriptionTooLarge);
        }
        LauncherUpdateManifest manifest = JsonSerializer.Deserialize<LauncherUpdateManifest>(json, JsonDefaults.Web)
            ?? throw new InvalidDataException(CoreText.UpdateDescriptionInvalid);
        // Parsed only to validate; the result is discarded.
        _ = SemanticVersion.Parse(manifest.Version);
        // Size must lie between 1 byte and 1 GiB.
        if (!UpdateEngine.IsHash(manifest.Sha256) || manifest.Size <= 0
            || manifest.Size > 1024L * 1024 * 1024)
        {
            throw new InvalidDataException(CoreText.UpdateIntegrityInvalid);
        }
        ValidateUrl(manifest.Url);
        if (manifest.Signature is null || manifest.Signature.Length > 512)
        {
            throw new InvalidDataException(CoreText.UpdateSignatureMalformed);
        }
        try
        {
            using ECDsa key = ECDsa.Create();
            // Bad base64 here or in the signature raises FormatException, which is wrapped below
            // like a failed signature.
            byte[] keyBytes = Convert.FromBase64String(publicKey ?? LauncherTrust.PublicKeySpkiBase64);
            key.ImportSubjectPublicKeyInfo(keyBytes, out int bytesRead);
            // The key must be consumed entirely, be 256-bit and sit on the curve with the given
            // OID; the signature must be DER-encoded, not raw r and s.
            if (bytesRead != keyBytes.Length || key.KeySize != 256
                || key.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7"
                || !key.VerifyData(Payload(manifest), Convert.FromBase64String(manifest.Signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                throw new CryptographicException(CoreText.SignatureNotRecognised);
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new InvalidDataException(CoreText.UpdateSignatureInvalid, ex);
        }
        return manifest;
    }

    public static Uri ValidateUrl(string? input)
    {
        // Any explicit non-default port, user info, query or fragment is refused, as is any other
        // host or scheme.
        if (input is null || input.Length > 2048 || !Uri.TryCreate(input, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "launcher-host.example" || !uri.IsDefaultPort
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
        {
            throw new InvalidDataException(CoreText.UpdateAddressNotAllowed);
        }
        // Decoding first means percent-encoded dots, backslashes or nulls are judged in their
        // decoded form.
        string decodedPath = Uri.UnescapeDataString(uri.AbsolutePath);
        if (decodedPath.Contains('\\') || decodedPath.Contains('\0') || decodedPath.Split('/').Any(p => p is "." or ".."))
        {
            throw new InvalidDataException(CoreText.UpdatePathNotAllowed);
        }
        return uri;
    }

    /// <summary>
    /// Throws InvalidDataException if either version is invalid; equal versions give false.
    /// </summary>
    public static bool IsNewer(LauncherUpdateManifest manifest, string currentVersion)
        => SemanticVersion.Parse(manifest.Version).CompareTo(SemanticVersion.Parse(currentVersion)) > 0;
}
