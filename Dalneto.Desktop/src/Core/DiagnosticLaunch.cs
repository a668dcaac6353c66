/*
 * Names how the program was started, as stamped on journal events.
 */
namespace Dalneto.Core;

public enum DiagnosticLaunch
{
    Elevated,
    Import,
    Normal,
    Startup,
    Updated,
}
