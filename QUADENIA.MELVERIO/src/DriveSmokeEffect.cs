/*
 * Drives a tire-smoke particle system attached under owner. The constructor configures the
 * particles for manual emission only and leaves the system paused. Advance replays fixed 1/60 s
 * ticks from the last simulated tick up to the requested time. In each tick it simulates existing
 * puffs and then emits new ones at each wheel's contact point. Each tick and wheel has a seeded
 * random sequence, so the same input gives the same smoke. The state is reset when the context or
 * the take range changes, when DriveSmokeData.Rebuild asks for it, or when a live vehicle jumps
 * far. Matches reports whether the fixed construction inputs still fit.
 */
using UnityEngine;

namespace QUADENIA.MELVERIO {
    internal sealed class DriveSmokeEffect : System.IDisposable {
        internal readonly GameObject Root;
        internal readonly Transform Target;
        private readonly ParticleSystem _particles;
        private readonly DriveSmokeEmission _emission = new DriveSmokeEmission();
        /// <summary>
        /// Advance indexes _centers and _radii by wheel 0 to 3, so both arrays need at least four
        /// entries.
        /// </summary>
        private readonly Vector3[] _centers;
        private readonly float[] _radii;
        private readonly Quaternion _basis;
        private readonly float _middle;
        private readonly float _wheelbaseScale;
        /// <summary>
        /// A uniform scale taken from the target's lossy x scale. Puff offsets, sizes and drift are
        /// multiplied by it.
        /// </summary>
        private readonly float _scale;
        /// <summary>
        /// -1 means nothing has been simulated yet; otherwise it holds the last 60 Hz tick emitted.
        /// </summary>
        private int _tick = -1;
        /// <summary>
        /// The context and take bounds from the last Advance call, compared on the next call to
        /// detect a switch that needs a reset.
        /// </summary>
        private object _context;
        private float _takeStart;
        private float _takeEnd;
        private double _previousTime;
        private DemoDriveFrame _previousFrame;

        internal DriveSmokeEffect(Transform owner, Transform target, Material material, Vector3[] centers, float[] radii, DemoDriveTuning tuning) {
            Target = target;
            _centers = centers;
            _radii = radii;
            _scale = target.lossyScale.x;
            _basis = tuning.ModelBasisSet ? (Quaternion)tuning.ModelBasis : Quaternion.identity;
            _wheelbaseScale = tuning.WheelbaseScale;
            // The midpoint along the model's z between wheels 0 and 2 after applying the basis.
            // For example, z values of 1.4 and -1.2 give 0.1. Contact receives it for every wheel.
            _middle = ((_basis * centers[0]).z + (_basis * centers[2]).z) * 0.5f;
            Root = new GameObject("SPTVFX Tire Smoke");
            Root.transform.SetParent(owner, false);
            Root.layer = target.gameObject.layer;
            // If any setup step throws, the half-built child is destroyed and the exception is
            // rethrown, so no partial object stays under owner.
            try {
                _particles = Root.AddComponent<ParticleSystem>();
                _particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = _particles.main;
                main.playOnAwake = false;
                main.loop = true;
                main.duration = 5f;
                // World space keeps released puffs where they were emitted while the vehicle moves
                // on.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.scalingMode = ParticleSystemScalingMode.Shape;
                main.maxParticles = 640;
                main.startLifetime = new ParticleSystem.MinMaxCurve(3.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                main.simulationSpeed = 1f;
                main.stopAction = ParticleSystemStopAction.None;
                // A fixed system seed, together with the per-particle seeds set in Advance, keeps
                // the particles' random choices repeatable.
                _particles.useAutoRandomSeed = false;
                _particles.randomSeed = 7193u;
                ParticleSystem.EmissionModule emission = _particles.emission;
                // Automatic emission and the shape module are off; every particle comes from Emit
                // in Advance.
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = _particles.shape;
                shape.enabled = false;
                ParticleSystem.SizeOverLifetimeModule size = _particles.sizeOverLifetime;
                size.enabled = true;
                // The size multiplier grows from 0.9 at birth to 1.8 at a fifth of the particle's
                // life, and to 3.8 at its end.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.9f), new Keyframe(0.2f, 1.8f), new Keyframe(1f, 3.8f)));
                ParticleSystem.ColorOverLifetimeModule color = _particles.colorOverLifetime;
                color.enabled = true;
                Gradient fade = new Gradient();
                // Alpha rises quickly to 0.7 and then fades to zero by the end of life. The white
                // keys leave each puff's startColor unchanged.
                fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.06f), new GradientAlphaKey(0.4f, 0.3f), new GradientAlphaKey(0.1f, 0.7f), new GradientAlphaKey(0f, 1f) });
                color.color = fade;
                ParticleSystem.RotationOverLifetimeModule rotation = _particles.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                ParticleSystemRenderer renderer = Root.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = material;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.sortMode = ParticleSystemSortMode.Distance;
                // Caps the size of a puff on screen at 30% of the viewport.
                renderer.maxParticleSize = 0.3f;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = true;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Left paused, so time only advances through the Simulate calls in Advance.
                _particles.Pause(false);
            } catch {
                Object.Destroy(Root);
                throw;
            }
        }

        /// <summary>
        /// In live mode the current frame's own time is used, and frames are interpolated between
        /// the stored frame and the current one. Otherwise frames are sampled from take, which is
        /// read directly and so must be non-null.
        /// </summary>
        internal void Advance(double time, DemoDriveFrame current, DemoDriveTake take, object context, bool live) {
            if (live) time = current.Time;
            int tick = DriveSmokeData.Tick(time);
            // Changing the context, or in recorded mode changing the take's start or end, forces a
            // rebuild even when the ticks still line up.
            bool resetClock = context != _context || !live && (_takeStart != take.StartTime || _takeEnd != take.EndTime);
            // A live move of more than 12 units between calls (squared distance 144) clears all
            // smoke and restarts from the current frame.
            if (DriveSmokeData.Rebuild(_tick, tick, resetClock) || (live && ((Vector3)current.Position - (Vector3)_previousFrame.Position).sqrMagnitude > 144f)) {
                _particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                _emission.Clear();
                // The restart tick comes from FirstTick, which is given the take's start time, or
                // time itself when take is null.
                _tick = DriveSmokeData.FirstTick(tick, take == null ? time : take.StartTime, live);
                _previousFrame = current;
                _previousTime = time;
            }
            _context = context;
            _takeStart = take != null ? take.StartTime : 0f;
            _takeEnd = take != null ? take.EndTime : 0f;
            // The root follows the target on every call, but the particles are in world space, so
            // existing puffs stay where they are.
            Root.transform.position = Target.position;
            // Each tick not yet simulated is run once. For example, with _tick 120 and tick 123,
            // ticks 121, 122 and 123 are run.
            for (int next = _tick + 1; next <= tick; next++) {
                double timestamp = next / 60d;
                // Recorded mode samples the take at this tick and one tick earlier. Live mode
                // interpolates the frame and uses the stored frame as the previous one.
                DemoDriveFrame frame = live ? DriveSmokeData.LiveFrame(_previousFrame, current, _previousTime, time, timestamp) : DriveData.Sample(take, timestamp);
                DemoDriveFrame previous = live ? _previousFrame : DriveData.Sample(take, timestamp - 1f / 60f);
                // Smoke amounts are zeroed at ticks where the take does not emit.
                if (!live && !DriveSmokeData.Emits(take, timestamp)) frame.Smoke = default(DemoDriveWheels);
                // Existing particles age one tick before this tick's puffs are added.
                _particles.Simulate(1f / 60f, false, false, false);
                // Puffs inherit 12% of the vehicle's horizontal velocity, capped at 3 units per
                // second. For example, moving 0.5 in one tick gives 30 per second, which becomes
                // 3.6 and is clipped to 3.
                Vector3 condensation = (Vector3)frame.Position - (Vector3)previous.Position;
                float elapsed = live ? (float)System.Math.Max(1f / 60f, timestamp - _previousTime) : 1f / 60f;
                Vector3 vehicle = condensation / elapsed * 0.12f;
                vehicle.y = 0f;
                if (vehicle.sqrMagnitude > 9f) vehicle = vehicle.normalized * 3f;
                for (int wheel = 0; wheel < 4; wheel++) {
                    float amount = frame.Smoke.Get(wheel);
                    int quantity = _emission.Count(wheel, amount);
                    if (quantity == 0) continue;
                    // The seed depends only on the tick and the wheel, so re-simulating a tick
                    // reproduces the same puffs.
                    uint random = (uint)(next * unchecked((int)0x2C9277B5) + wheel * unchecked((int)0xAC564B05) + 7193);
                    Vector3 contact = DriveSmokeData.Contact(frame, wheel, _centers[wheel], _radii[wheel], _basis, _middle, _wheelbaseScale, _scale);
                    for (int particle = 0; particle < quantity; particle++) {
                        // Each Random01 call advances random, so the order of the draws decides
                        // which value feeds which property. Reordering them changes every puff.
                        Vector3 source = new Vector3((DriveSmokeData.Random01(ref random) - 0.5f) * 0.3f, 0.12f, (DriveSmokeData.Random01(ref random) - 0.5f) * 0.3f) * _scale;
                        Vector3 drift = vehicle + new Vector3(DriveSmokeData.Random01(ref random) - 0.5f, DriveSmokeData.RiseSpeed(amount), DriveSmokeData.Random01(ref random) - 0.5f) * _scale;
                        ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams {
                            position = contact + source,
                            velocity = drift,
                            startLifetime = 2.4f + DriveSmokeData.Random01(ref random) * 0.8f,
                            startSize = (0.52f + DriveSmokeData.Random01(ref random) * 0.24f) * _scale,
                            startColor = DriveSmokeData.PuffColor(amount),
                            rotation = DriveSmokeData.Random01(ref random) * 360f,
                            randomSeed = random,
                            applyShapeToPosition = false
                        };
                        _particles.Emit(emit, 1);
                    }
                }
            }
            // The tick, frame and time are stored after emitting so the next call continues from
            // here.
            _particles.Pause(false);
            _tick = tick;
            _previousFrame = current;
            _previousTime = time;
        }

        /// <summary>
        /// The target, scale, wheelbase scale and basis are read-only fields fixed at construction,
        /// so a mismatch cannot be updated in place. Scale is compared through SameScale.
        /// </summary>
        internal bool Matches(Transform target, DemoDriveTuning tuning) {
            return Target == target && DriveSmokeData.SameScale(_scale, target.lossyScale.x) && _wheelbaseScale == tuning.WheelbaseScale && _basis == (tuning.ModelBasisSet ? (Quaternion)tuning.ModelBasis : Quaternion.identity);
        }

        /// <summary>
        /// Deactivating first hides the smoke at once, because Destroy only takes effect later.
        /// </summary>
        public void Dispose() {
            if (Root == null) return;
            Root.SetActive(false);
            Object.Destroy(Root);
        }
    }
}
