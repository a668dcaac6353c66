namespace Dalneto.Core;

/// <summary>The update host answered, but not with the asset asked for.</summary>
public class UpdateServiceException(string message) : Exception(message)
{
}
