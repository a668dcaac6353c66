namespace Dalneto.Core;

/// <summary>A file of the package: its path relative to the install folder, size, SHA-256 and blocks in order.</summary>
public class UpdateFile
{
    public IReadOnlyList<int> Chunks { get; init; } = [];
    public long Bytes { get; init; }
    public string Path { get; init; } = "";
    public string Sha256 { get; init; } = "";
    /// <summary>Set for programs, which get the executable bits outside Windows.</summary>
    public bool Executable { get; init; }
}
