/*
 * Defines the three theme choices, System, Light and Dark, as plain enum values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalneto.Desktop.Services;

public enum AppTheme
{
    System,
    Light,
    Dark,
}
