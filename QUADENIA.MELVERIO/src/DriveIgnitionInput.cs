/*
 * Edge-detects throttle for starting: returns true only on the first reading of .08 or more since
 * throttle last fell to .025 or below, with ignition and manual toggle both off.
 */
namespace QUADENIA.MELVERIO;

internal sealed class DriveIgnitionInput
{
    private bool _pressed;
    internal bool ShouldStart(float throttle, bool ignitionOn, bool manualToggle)
    {
        if (throttle <= .025f) { _pressed = false; return false; }
        if (throttle < .08f) return false;
        bool initial = !_pressed;
        _pressed = true;
        return initial && !ignitionOn && !manualToggle;
    }
}
