/*
 * Names the part of the program that a diagnostic event concerns.
 */
namespace Dalneto.Core;

public enum DiagnosticComponent
{
    Application,
    Connectivity,
    Desktop,
    General,
    Lifecycle,
    SingBox,
    Update,
    Updates,
    Xray,
}
