/*
 * Evaluates and validates keyframe interpolation and joint contacts for actor animation clips.
 * Curve blends between two key values either through an ease mode or, for mode 3, through a cubic
 * Bezier whose time handles are inverted by bisection. Value and SetValue map property indices 0–2
 * to position and 3–5 to scale. Weight turns a contact's frame range and blend lengths into an
 * influence for a given frame. ValidateCurves and ValidateContacts throw InvalidDataException for
 * data outside the ranges these evaluators rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO {
	internal static class ActorAnimationPrecision {
		internal static bool HasPrecisionData(ActorAnimationClip clip) => clip.Contacts?.Count > 0 || clip.Channels.Any(c => c?.Keys?.Any(k => k?.Curves?.Any(curve => curve != null) == true) == true);
		/// <summary>
		/// Mode 2 returns 0, so the value holds at the first key until t reaches 1. Mode 1 is
		/// smoothstep, so t=0.25 gives 0.15625. Any other mode is linear.
		/// </summary>
		internal static float Ease(int mode, float t) => mode == 2 ? 0f : (mode == 1 ? t * t * (3f - 2f * t) : t);
		internal static float Bezier(float a, float b, float c, float d, float t) { float r = 1f - t; return r * r * r * a + 3f * r * r * t * b + 3f * r * t * t * c + t * t * t * d; }
		/// <summary>
		/// t is clamped so both key values come back exactly at the ends. In mode 3, ValidateCurves
		/// keeps 0 ≤ OutTime ≤ InTime ≤ 1, so the time curve is monotonic. Twenty-two halvings
		/// therefore find the Bezier parameter whose time equals t to within about 2.4e-7. That
		/// parameter then drives the value curve, whose handles are offsets from a and b.
		/// </summary>
		internal static float Curve(ActorAnimationCurve curve, int ease, float a, float b, float t) { t = Math.Max(0f, Math.Min(1f, t)); if (t <= 0f) return a; if (t >= 1f) return b; if (curve == null || curve.Mode != 3) return a + (b - a) * Ease(curve?.Mode ?? ease, t); float lo = 0f, hi = 1f; for (int i = 0; i < 22; i++) { float m = (lo + hi) * 0.5f; if (Bezier(0f, curve.OutTime, curve.InTime, 1f, m) < t) lo = m; else hi = m; } return Bezier(a, a + curve.OutValue, b + curve.InValue, b, (lo + hi) * 0.5f); }
		internal static ActorAnimationCurve Get(ActorAnimationKey key, int property) => key.Curves?[property];
		/// <summary>
		/// Property 6 has no stored value here and reads as 0.
		/// </summary>
		internal static float Value(ActorAnimationKey key, int property) => property < 3 ? ((Vector3)key.Position)[property] : (property < 6 ? ((Vector3)key.Scale)[property - 3] : 0f);
		/// <summary>
		/// v is a copy of the vector, so it is written back to the key after the clamp. Positions
		/// are clamped to ±10000 and scales to [0.0001, 100]; property 6 and above are ignored.
		/// </summary>
		internal static void SetValue(ActorAnimationKey key, int property, float value) { if (property >= 6) return; var v = property < 3 ? (Vector3)key.Position : (Vector3)key.Scale; v[property % 3] = Math.Max(property < 3 ? -10000f : 0.0001f, Math.Min(property < 3 ? 10000f : 100f, value)); if (property < 3) key.Position = (DemoVector3)v; else key.Scale = (DemoVector3)v; }
		/// <summary>
		/// A contact keeps its full influence through the frame after End only when BlendOut is 0.
		/// Inside the range, the smaller of the blend-in and blend-out ramps goes through
		/// smoothstep. For example, Start 10, End 20, BlendIn 4 and frame 12 give a ramp of 0.5 and
		/// a weight of Influence × 0.5.
		/// </summary>
		internal static float Weight(ActorAnimationContact contact, float frame) { if (frame < contact.Start || frame >= contact.End + 1) return 0f; if (frame > contact.End) return contact.BlendOut != 0 ? 0f : contact.Influence; float i = contact.BlendIn == 0 ? 1f : Math.Min(1f, (frame - contact.Start) / contact.BlendIn), o = contact.BlendOut == 0 ? 1f : Math.Min(1f, (contact.End - frame) / contact.BlendOut), t = Math.Min(i, o); return contact.Influence * t * t * (3f - 2f * t); }
		internal static bool Joint(string id) => id == "lpalm" || id == "rpalm" || id == "lfoot" || id == "rfoot";
		/// <summary>
		/// A null array passes, but a present one must hold exactly 7 slots. Index 6 has tighter
		/// value limits: OutValue must lie in [0,1] and InValue in [-1,0].
		/// </summary>
		internal static void ValidateCurves(ActorAnimationKey key) { if (key.Curves == null) return; if (key.Curves.Length != 7) throw new System.IO.InvalidDataException("Invalid animation curve components."); for (int i = 0; i < 7; i++) { var c = key.Curves[i]; if (c == null) continue; if (c.Mode < 0 || c.Mode > 3 || !ActorAnimationData.Finite(c.OutTime) || !ActorAnimationData.Finite(c.InTime) || c.OutTime < 0 || c.InTime > 1 || c.OutTime > c.InTime || !ActorAnimationData.Finite(c.OutValue) || !ActorAnimationData.Finite(c.InValue) || Math.Abs(c.OutValue) > 20000 || Math.Abs(c.InValue) > 20000 || (i == 6 && (c.OutValue < 0 || c.OutValue > 1 || c.InValue < -1 || c.InValue > 0))) throw new System.IO.InvalidDataException("Invalid animation curve handles."); } }
		/// <summary>
		/// The rig test sits outside the Space test, so every contact fails unless the clip's rig
		/// is empty or that one name. The overlap check is inclusive, so two contacts on one joint
		/// whose ranges share an end frame are refused.
		/// </summary>
		internal static void ValidateContacts(ActorAnimationClip clip) { if (clip.Contacts == null) return; if (clip.Contacts.Count > 128) throw new System.IO.InvalidDataException("Too many animation contacts."); var ids = new HashSet<string>(); foreach (var contact in clip.Contacts) { if (contact == null || contact.Id?.Length != 32 || !contact.Id.All(Uri.IsHexDigit) || !ids.Add(contact.Id) || !Joint(contact.Joint) || !ActorAnimationData.Finite(contact.Influence) || contact.Influence < 0 || contact.Influence > 1 || !ActorAnimationData.Finite(contact.Twist) || Math.Abs(contact.Twist) > 180 || contact.Start < 0 || contact.End > clip.Frames || contact.End < contact.Start || contact.BlendIn < 0 || contact.BlendOut < 0 || (long)contact.BlendIn + contact.BlendOut > contact.End - contact.Start || contact.Space < 0 || contact.Space > 1 || (contact.Space == 1 && !contact.Joint.EndsWith("palm", StringComparison.Ordinal) || !string.IsNullOrEmpty(clip.Rig) && clip.Rig != "tarkov-humanoid")) throw new System.IO.InvalidDataException("Invalid animation contact range or target."); ActorAnimationData.ValidateTransform(contact.Position, contact.Rotation, (DemoVector3)Vector3.one); ActorAnimationData.ValidateTransform(contact.Pole, (DemoQuaternion)Quaternion.identity, (DemoVector3)Vector3.one); if (clip.Contacts.Any(other => !ReferenceEquals(other, contact) && other != null && other.Joint == contact.Joint && other.Start <= contact.End && other.End >= contact.Start)) throw new System.IO.InvalidDataException("Contacts on the same joint cannot overlap; leave a release frame between them."); } }
	}
}
