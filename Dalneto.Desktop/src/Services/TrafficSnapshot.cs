namespace Dalneto.Desktop.Services;

// Session byte totals at a point in time.
public sealed record TrafficSnapshot(Guid Session, long Uploaded, long Downloaded,
    DateTimeOffset At);
