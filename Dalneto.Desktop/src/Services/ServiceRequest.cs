using System.Buffers.Binary;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>One request of the network service's pipe protocol; the service answers each with one
/// ServiceResponse, in order.</summary>
public sealed record ServiceRequest(string Command)
{
    /// <summary>Starts the tunnel that lives as long as this connection (needs Tunnel).</summary>
    public const string Start = "start";
    /// <summary>Whether this connection's tunnel adapter is up with its addresses (ServiceResponse.Ready).</summary>
    public const string Ready = "ready";
    /// <summary>Stops this connection's tunnel.</summary>
    public const string Stop = "stop";
    public const string GuardState = "guard-state";
    public const string GuardEnable = "guard-enable";
    public const string GuardDisable = "guard-disable";
    public const string GuardRefresh = "guard-refresh";

    public TunnelStartRequest? Tunnel { get; init; }

    /// <summary>The brand's app id; the service records it as the owner of the guard.</summary>
    public string AppId { get; init; } = ProductIdentity.Current.AppId;
}

/// <summary>The framing both ends of the pipe use: a 32-bit little-endian length, then that many
/// bytes of UTF-8 JSON.</summary>
internal static class ServicePipe
{
    internal const string Name = "Welvifen.NetworkService.v1";
    /// <summary>The pipe's buffer size; a longer message is refused before it is read.</summary>
    internal const int MaximumMessage = 65536;

    internal static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        if (body.Length > MaximumMessage) throw new InvalidDataException("The message is too long.");
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Returns null when the other end closed between messages.</summary>
    internal static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken ct) where T : class
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (read == 0) return null;
        if (read < 4) throw new EndOfStreamException();
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is <= 0 or > MaximumMessage) throw new InvalidDataException("The message length is out of range.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body) ?? throw new InvalidDataException("The message is empty.");
    }
}
