/*
 * Bundles display toggles and two labels into one immutable value with value equality.
 */
namespace TwistedCube.UI;

/// <summary>
/// Only the last four parameters have defaults, so callers must pass the first ten.
/// </summary>
public readonly record struct HudOptions(
    bool HintsOn,
    bool LearnOn,
    bool CanCoach,
    bool CanSolve,
    bool CanUndo,
    bool ShowTimer,
    bool NotationOn,
    bool ConfirmRestart,
    string RestartLabel,
    string ModeLabel,
    bool HideResult = false,
    bool AutoFade = true,
    bool Veiled = false,
    float Inspection = -1f);
