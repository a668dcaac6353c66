namespace Dalneto.Core;

/// <summary>A failure the user is shown: its message is already the localised text.</summary>
public class ProfileException(string message) : Exception(message);
