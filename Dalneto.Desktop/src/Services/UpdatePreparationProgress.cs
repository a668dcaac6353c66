/*
 * One immutable progress report for a stage of update preparation, with an optional time estimate.
 */
namespace Dalneto.Desktop.Services;

public sealed record UpdatePreparationProgress(UpdatePreparationStage Stage, long Done, long Total, double BytesPerSecond, int? SecondsLeft = null)
{
}
