/*
 * Holds proxy settings as one immutable value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Dalneto.Desktop.Services;
/// <summary>
/// Equality compares all four fields, and each string may be null.
/// </summary>
internal sealed record ProxySettings(int Flags, string? Server, string? Bypass, string? AutoConfigUrl);
