namespace Dalneto.Desktop.Services;

public record ServiceResponse
{
    public bool Ready { get; init; }

    /// <summary>The kill switch's filters after a guard command.</summary>
    public TunnelPhase? Guard { get; init; }

    /// <summary>Why the request failed (one of the codes below), or null.</summary>
    public string? Error { get; init; }

    /// <summary>Sent unasked when the tunnel's engine ended; the service closes the connection after it.</summary>
    public bool Exited { get; init; }

    /// <summary>Another user's tunnel is running.</summary>
    public const string Busy = "busy";
    /// <summary>The client program or the service's engines do not match the pinned files.</summary>
    public const string Untrusted = "untrusted";
    /// <summary>The request was malformed or incomplete.</summary>
    public const string Invalid = "invalid";
    public const string Failed = "failed";
}
