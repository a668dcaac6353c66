/*
 * Sends one unary gRPC request and unwraps its reply, and decodes a stats reply by reading the
 * protobuf wire format directly. CallAsync frames the payload and posts it. It then checks
 * grpc-status in the trailers or headers and strips the reply's frame. ReadStats takes that
 * unframed reply and walks it with Key, Varint, Bytes and Skip. These helpers share a position
 * passed by ref and throw InvalidDataException on truncated or malformed data.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Dalneto.Core;

/// <summary>
/// A unary gRPC call over HTTP/2 cleartext to an engine's local API, with the protobuf messages
/// encoded and decoded by hand (the stats API is the only caller).
/// </summary>
public static class LocalGrpc
{
    /// <summary>
    /// Caps the declared reply length at 4 MiB (4194304 bytes); a larger length is rejected as
    /// truncated.
    /// </summary>
    private const int MaximumMessage = 4 * 1024 * 1024;

    /// <summary>Posts one message to the method ("/package.Service/Method") and returns the reply message.</summary>
    public static async Task<byte[]> CallAsync(HttpClient client, string method, byte[] payload, CancellationToken ct)
    {
        // A gRPC message is framed as: compressed flag (0), 4-byte big-endian length, message.
        var body = new byte[5 + payload.Length];
        // Byte 0, the compressed flag, stays zero from array creation; a 10-byte payload gives the
        // header 00 00 00 00 0A.
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(1), payload.Length);
        payload.CopyTo(body, 5);
        // With the exact version policy the client does not fall back to HTTP/1.1, which gRPC
        // cannot use.
        using var request = new HttpRequestMessage(HttpMethod.Post, method)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/grpc");
        request.Headers.TryAddWithoutValidation("te", "trailers");
        // Reading the whole content before continuing means the trailing headers have arrived when
        // they are inspected.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // The status comes in the trailers, or in the headers of a reply without a body.
        var status = Header(response.TrailingHeaders, "grpc-status") ?? Header(response.Headers, "grpc-status");
        // A missing status counts as a failure and is shown as "?"; grpc-message is
        // percent-encoded, so it is unescaped.
        if (status != "0")
            throw new IOException("gRPC " + (status ?? "?") + ": " + Uri.UnescapeDataString(
                Header(response.TrailingHeaders, "grpc-message") ?? Header(response.Headers, "grpc-message") ?? ""));
        // Only the first frame is read, and it must be uncompressed.
        if (data.Length < 5 || data[0] != 0) throw new InvalidDataException("Unexpected gRPC reply framing.");
        var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1));
        // The bound is checked by subtraction so that adding 5 to a large length cannot overflow.
        if (length < 0 || length > MaximumMessage || length > data.Length - 5) throw new InvalidDataException("Truncated gRPC reply.");
        return data.AsSpan(5, length).ToArray();
    }

    /// <summary>
    /// Reads a QueryStatsResponse (repeated Stat stat = 1; Stat: string name = 1, int64 value = 2)
    /// into name → value.
    /// </summary>
    public static IReadOnlyDictionary<string, long> ReadStats(byte[] response)
    {
        var values = new Dictionary<string, long>(StringComparer.Ordinal);
        var position = 0;
        while (position < response.Length)
        {
            var (field, wire) = Key(response, ref position);
            // Top-level fields other than stat are skipped, so unknown fields do not stop the
            // parse.
            if (field != 1 || wire != 2) { Skip(response, ref position, wire); continue; }
            var stat = Bytes(response, ref position);
            // A stat without a name is stored under the empty string, and one without a value is
            // stored as 0.
            string name = "";
            long value = 0;
            var inner = 0;
            while (inner < stat.Length)
            {
                var (statField, statWire) = Key(stat, ref inner);
                if (statField == 1 && statWire == 2) name = Encoding.UTF8.GetString(Bytes(stat, ref inner));
                else if (statField == 2 && statWire == 0) value = (long)Varint(stat, ref inner);
                else Skip(stat, ref inner, statWire);
            }
            // A name that repeats overwrites its earlier value.
            values[name] = value;
        }
        return values;
    }

    private static string? Header(HttpHeaders headers, string name) =>
        headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// The field number is the key shifted right by 3, and the wire type is its low 3 bits; byte
    /// 0x0A gives field 1, wire 2.
    /// </summary>
    private static (ulong Field, int Wire) Key(byte[] data, ref int position)
    {
        var key = Varint(data, ref position);
        return (key >> 3, (int)(key & 7));
    }

    private static ulong Varint(byte[] data, ref int position)
    {
        ulong result = 0;
        // Accepts at most 10 bytes (shifts 0 to 63), and a longer run throws; bytes 0x96 0x01
        // decode to 0x16 | 1 << 7 = 150.
        for (var shift = 0; shift < 64; shift += 7)
        {
            if (position >= data.Length) throw new InvalidDataException("Truncated protobuf varint.");
            var b = data[position++];
            result |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80) return result;
        }
        throw new InvalidDataException("Protobuf varint too long.");
    }

    private static byte[] Bytes(byte[] data, ref int position)
    {
        var length = Varint(data, ref position);
        // The comparison is done in ulong so that a huge length cannot wrap when it is cast to
        // int.
        if (length > (ulong)(data.Length - position)) throw new InvalidDataException("Truncated protobuf field.");
        var bytes = data.AsSpan(position, (int)length).ToArray();
        position += (int)length;
        return bytes;
    }

    private static void Skip(byte[] data, ref int position, int wire)
    {
        switch (wire)
        {
            case 0: Varint(data, ref position); break;
            case 1: position += 8; break;
            case 2: Bytes(data, ref position); break;
            case 5: position += 4; break;
            default: throw new InvalidDataException("Unsupported protobuf wire type " + wire + ".");
        }
        if (position > data.Length) throw new InvalidDataException("Truncated protobuf field.");
    }
}
