using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed record ServerMeasurement(ServerProfile Profile, int? Milliseconds, DateTimeOffset CheckedAt)
{
    public bool Reachable => throw new NotImplementedException();
    public bool RemoteReachable => throw new NotImplementedException();
    public bool Success => throw new NotImplementedException();
    public long? Microseconds => throw new NotImplementedException();
    public bool FreshFor(string profileHash) => throw new NotImplementedException();
}
