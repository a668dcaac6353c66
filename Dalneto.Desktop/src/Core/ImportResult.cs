namespace Dalneto.Core;

/// <summary>The servers read from a subscription, and one warning for each part that could not be read.</summary>
public class ImportResult
{
    public IReadOnlyList<ServerProfile> Servers { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
