/*
 * An IOException for install storage failures that carries a caller-chosen kind string and an
 * explicit HRESULT.
 */
using System.Net.Sockets;
using System.Security;

namespace Norrinix.Core;

public sealed class GameInstallStorageException : IOException
{
    public GameInstallStorageException(
        string kind,
        string message,
        int hresult,
        Exception? inner = null) : base(message, inner)
    {
        Kind = kind;
        HResult = hresult;
    }

    public string Kind { get; }
    /// <summary>
    /// Both byte counts stay -1 unless they are set through an object initializer.
    /// </summary>
    public long RequiredBytes { get; init; } = -1;
    public long AvailableBytes { get; init; } = -1;
}
