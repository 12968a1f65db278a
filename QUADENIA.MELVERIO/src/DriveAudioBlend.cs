/*
 * Eases the rpm, load and tire values of a RouteAudioState in place with time-based exponential
 * filters. It keeps the filtered values and the last time between calls.
 */
using System;
namespace QUADENIA.MELVERIO {
internal sealed class DriveAudioBlend
{
    private float _rpm, _load, _tires;
    private double _time = double.NaN;

    internal void Apply(ref RouteAudioState state, double time, bool reset)
    {
        double dt = time - _time;
        // A reset, the first call, time running backwards or a gap over 0.25 s all snap the
        // filters to the raw values.
        if (reset || double.IsNaN(_time) || dt < 0.0 || dt > 0.25) {
            _rpm = state.Rpm; _load = state.Load; _tires = state.Tires;
        } else {
            _rpm += (state.Rpm - _rpm) * (float)(1.0 - Math.Exp(-dt / 0.055));
            _load += (state.Load - _load) * (float)(1.0 - Math.Exp(-dt / 0.080));
            // Tire values rise with a 0.040 s time constant and fall more slowly, with 0.120 s.
            _tires += (state.Tires - _tires) * (float)(1.0 - Math.Exp(-dt / (state.Tires > _tires ? 0.040 : 0.120)));
        }
        _time = time; state.Rpm = _rpm; state.Load = _load; state.Tires = _tires;
    }
}
}
