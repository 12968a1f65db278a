/*
 * Produces deterministic camera shake and applies it to the effect camera for one render at a
 * time. CameraShakeNoise turns time, frequency, roughness, seed and an axis index into a value in
 * [-1, 1] by layering three octaves of smoothed value noise, so equal inputs always give equal
 * output. Before culling, the controller asks SPTVFXDemoController for the rig state and time,
 * saves the camera pose and offsets it on six noise axes; after rendering it puts the saved pose
 * back. It listens to the global Camera callbacks only while enabled.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    // Pure fixed-seed rough handheld noise. No random or rig state is mutated.
    internal static class CameraShakeNoise
    {
        internal static float Bounded(float value, float min, float max, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        static double Hash(int cell, int seed)
        {
            unchecked
            {
                // unchecked lets the multiplications wrap instead of throwing on overflow.
                uint n = (uint)(cell * 747796405 + seed * -1403630843);
                n = ((n >> ((int)(n >> 28) + 4)) ^ n) * 277803737u;
                n = (n >> 22) ^ n;
                // Maps the full uint range onto [-1, 1]: 0 gives -1 and uint.MaxValue gives 1.
                return n / 4294967295.0 * 2.0 - 1.0;
            }
        }
        static double Noise(double time, int seed)
        {
            // Floor keeps negative times in the lower cell, e.g. -0.3 gives cell -1 and x = 0.7.
            int cell = (int)Math.Floor(time);
            double x = time - cell;
            // Smootherstep 6x^5 - 15x^4 + 10x^3 has zero slope at both cell edges, so the curve
            // has no kinks at whole times; x = 0.5 stays 0.5.
            x = x * x * x * (x * (x * 6d - 15d) + 10d);
            return Hash(cell, seed) * (1d - x) + Hash(cell + 1, seed) * x;
        }
        internal static float Sample(float seconds, float frequency, float roughness, int seed, int axis)
        {
            // Capping seconds at ±1e6 with frequency at most 30 keeps time under 3e7, so the int
            // cast in Noise cannot overflow.
            double t = Bounded(seconds, -1000000f, 1000000f, 0f)
                     * Bounded(frequency, 0.05f, 30f, 1.2f);
            double r = Bounded(roughness, 0f, 1f, 0.35f);
            seed += axis * 104729;
            // Octave weights are 1, r/2 and r/4, so dividing by 1 + 0.75r keeps the result within
            // [-1, 1]; at r = 1 the largest sum 1.75 maps to 1.
            return (float)((Noise(t, seed)
                 + r * 0.5 * Noise(t * 2.07 + 17.0, seed ^ 0x3456)
                 + r * 0.25 * Noise(t * 4.13 + 31.0, seed ^ 0x7890)) / (1.0 + r * 0.75));
        }

        /// <summary>
        /// Any other name returns a state with only ShakeEnabled set; Handheld leaves roughness
        /// unset.
        /// </summary>
        internal static DemoCameraRigState Preset(string name)
        {
            var state = new DemoCameraRigState { ShakeEnabled = true };
            if (name == "Handheld")
            {
                state.ShakePosition = 0.035f; state.ShakeRotation = 0.8f;
                state.ShakeFrequency = 2.4f;
            }
            if (name == "Running")
            {
                state.ShakePosition = 0.09f; state.ShakeRotation = 1.8f;
                state.ShakeFrequency = 4f; state.ShakeRoughness = 0.6f;
            }
            if (name == "Engine vibration")
            {
                state.ShakePosition = 0.004f; state.ShakeRotation = 0.12f;
                state.ShakeFrequency = 18f; state.ShakeRoughness = 0.7f;
            }
            return state;
        }
    }

    // Offsets the effect camera before culling and restores its pose after rendering.
    public sealed class SPTVFXCameraShakeController : MonoBehaviour
    {
        internal static DemoCameraRigState Continuous = new DemoCameraRigState();
        /// <summary>
        /// The camera currently moved along with its saved pose; null means there is nothing to
        /// restore.
        /// </summary>
        Camera _applied;
        Vector3 _position;
        Quaternion _rotation;

        void OnEnable()
        {
            Camera.onPreCull += BeforeCull;
            Camera.onPostRender += AfterRender;
        }
        void OnDisable()
        {
            Camera.onPreCull -= BeforeCull;
            Camera.onPostRender -= AfterRender;
            Restore();
        }

        void BeforeCull(Camera camera)
        {
            if (camera != SPTVFXDirectorFxController.EffectCamera) return;
            // Restoring first means a second pre-cull without a post-render re-bases on the true
            // pose instead of stacking offsets.
            Restore();
            float seconds;
            DemoCameraRigState state = SPTVFXDemoController.CameraShakeState(out seconds);
            // Without enabled shake the camera keeps its real pose and _applied stays null.
            if (state == null || !state.ShakeEnabled) return;

            _applied = camera;
            _position = camera.transform.position;
            _rotation = camera.transform.rotation;
            // Caps are 2 units and 30 degrees; non-finite values turn shake off for that channel.
            float amplitude = CameraShakeNoise.Bounded(
                state.ShakePosition, 0f, 2f, 0f);
            float angle = CameraShakeNoise.Bounded(
                state.ShakeRotation, 0f, 30f, 0f);
            Vector3 p = Vector3.zero, r = Vector3.zero;
            // Axes 0 to 2 drive position and 3 to 5 drive rotation, so all six curves differ.
            for (int i = 0; i < 3; i++)
            {
                p[i] = CameraShakeNoise.Sample(seconds, state.ShakeFrequency,
                    state.ShakeRoughness, state.ShakeSeed, i) * amplitude;
                r[i] = CameraShakeNoise.Sample(seconds, state.ShakeFrequency,
                    state.ShakeRoughness, state.ShakeSeed, i + 3) * angle;
            }
            // Multiplying by the saved rotation puts the offset in camera-local space; p = (0.01,
            // 0, 0) moves the camera along its own right axis.
            camera.transform.SetPositionAndRotation(
                _position + _rotation * p,
                _rotation * Quaternion.Euler(r));
        }
        /// <summary>
        /// Only the camera that was moved is restored.
        /// </summary>
        void AfterRender(Camera camera) { if (camera == _applied) Restore(); }
        void Restore()
        {
            if (_applied != null)
                _applied.transform.SetPositionAndRotation(_position, _rotation);
            // Clearing it makes repeated Restore calls do nothing.
            _applied = null;
        }
    }
}
