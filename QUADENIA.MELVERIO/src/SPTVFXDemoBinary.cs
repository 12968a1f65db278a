/*
 * Serializes a demo project to and from a versioned binary layout, and packs recorded frame
 * streams into compressed, checksummed chunks. Write and WriteBody emit the newest layout in one
 * fixed order. ReadBody walks the same order and uses the version byte from the magic to skip or
 * default fields that older files lack. Strings go through a per-payload intern table (WS and RS)
 * whose ids depend on first-seen order, so each writer and its reader must visit fields
 * identically. Frame streams are split into chunks of at most 32 frames, each with its own string
 * and bone-layout tables, Deflate compression and a SHA-256 envelope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
	/// <summary>
	/// Compact binary recording container.
	/// </summary>
	internal static class SPTVFXDemoBinary
	{
		/// <summary>
		/// File signature: four identifying bytes followed by the newest binary version this code
		/// writes. IsSupportedMagic accepts version bytes from 2 up to this last byte, and
		/// WriteProjectEdits stamps the same byte as its payload version.
		/// </summary>
		internal static readonly byte[] Magic = { (byte)'S', (byte)'V', (byte)'F', (byte)'B', 37 };
		/// <summary>
		/// Upper bound on frames per recording chunk. EncodeRecordingChunkCompression rejects
		/// larger batches, and ReadChunkEnvelope and DecodeRecordingChunk both reject counts above
		/// it.
		/// </summary>
		internal const int RecordingChunkFrames = 32;
		/// <summary>
		/// Byte cap of 64 MiB, applied to a single encoded sample, a decoded delta length and an
		/// envelope payload length.
		/// </summary>
		internal const int RecordingChunkLimit = 64 * 1024 * 1024;
		/// <summary>
		/// String table used while writing one recording chunk. It derives from the dictionary type
		/// WS expects, so it can be passed anywhere a string map is, and WriteBoneList recognizes
		/// it by type to switch to shared bone layouts.
		/// </summary>
		private sealed class ChunkWriteStrings : Dictionary<string, int>
		{
			/// <summary>
			/// Maps a bone path sequence to its layout id within the chunk. The comparer matches
			/// lists by paths only, so two rigs with equal paths in equal order share one id even
			/// when their pose values differ.
			/// </summary>
			internal readonly Dictionary<List<DemoBonePose>, int> LayoutIds = new Dictionary<List<DemoBonePose>, int>(new RigLayoutComparer());
			/// <summary>
			/// Key used for null bone lists, so null and empty lists resolve to the same layout
			/// entry.
			/// </summary>
			internal readonly List<DemoBonePose> EmptyLayout = new List<DemoBonePose>();
		}

		/// <summary>
		/// Compares bone lists as ordered sequences of paths using ordinal string equality;
		/// positions, rotations and flags are ignored.
		/// </summary>
		private sealed class RigLayoutComparer : IEqualityComparer<List<DemoBonePose>>
		{
			public bool Equals(List<DemoBonePose> a, List<DemoBonePose> b)
			{
				if (a.Count != b.Count) return false;
				for (var i = 0; i < a.Count; i++)
					if (!string.Equals(a[i].Path, b[i].Path, StringComparison.Ordinal)) return false;
				return true;
			}

			/// <summary>
			/// Combines path hashes in list order with the 17/31 multiply-add pattern, staying
			/// consistent with the order-sensitive Equals. Null paths contribute 0.
			/// </summary>
			public int GetHashCode(List<DemoBonePose> bones)
			{
				var h = 17;
				foreach (var bone in bones) h = (h * 31) + (bone.Path != null ? bone.Path.GetHashCode() : 0);
				return h;
			}
		}

		/// <summary>
		/// Read-side counterpart: a string list RS can index, plus the path arrays of the layouts
		/// defined so far in the chunk, indexed by layout id. ReadBoneList detects this type to
		/// decode shared layouts.
		/// </summary>
		private sealed class ChunkReadStrings : List<string>
		{
			internal readonly List<string[]> Layouts = new List<string[]>();
		}

		/// <summary>
		/// Writes a presence flag, then the bot fields in the order ReadBotState reads them.
		/// Validation runs after the flag, so an out-of-range capture throws before any of its own
		/// fields are written.
		/// </summary>
		private static void WriteBotState(BinaryWriter w, DemoBotState b, Dictionary<string, int> s)
		{
			w.Write(b != null); if (b == null) return;
			ValidateBotState(b);
			WS(w, b.Brain, s); WS(w, b.BrainState, s); WS(w, b.EnemyId, s); w.Write(b.OwnerState); w.Write(b.StandByState); w.Write(b.Decision); w.Write(b.MovementState);
			WVec3(w, b.InputDirection); WVec3(w, b.LookDirection); WVec3(w, b.HeadRotation); WVec3(w, b.EnemyPosition); w.Write(b.HasEnemy); w.Write(b.Aiming);
			w.Write(b.Sprinting); w.Write(b.Prone); w.Write(b.Complete); WriteVarInt(w, Count(b.Health));
			if (b.Health != null) foreach (var h in b.Health) { w.Write(h.BodyPart); w.Write(h.Current); w.Write(h.Maximum); }
			WriteVarInt(w, Count(b.Animators));
			if (b.Animators != null) foreach (var a in b.Animators) {
				WS(w, a.Channel, s); WS(w, a.Backend, s); w.Write(a.Enabled); w.Write(a.Complete); w.Write(a.Speed);
				WriteVarInt(w, Count(a.Layers)); if (a.Layers != null) foreach (var l in a.Layers) { w.Write(l.Layer); w.Write(l.StateHash); w.Write(l.NormalizedTime); w.Write(l.Weight); w.Write(l.InTransition); w.Write(l.NextStateHash); w.Write(l.NextNormalizedTime); }
				// Values are written by type: 1 as a float, 3 as an int, anything else as a bool.
				// ValidateBotState has already limited Type to 1, 3 or 4, the three kinds
				// ReadBotState accepts.
				WriteVarInt(w, Count(a.Parameters)); if (a.Parameters != null) foreach (var p in a.Parameters) { w.Write(p.Hash); w.Write(p.Type); if (p.Type == 1) w.Write(p.FloatValue); else if (p.Type == 3) w.Write(p.IntValue); else w.Write(p.BoolValue); }
			}
		}
		/// <summary>
		/// Reads the layout WriteBotState produced. Collection counts go through ReadBotCount with
		/// the same ceilings ValidateBotState enforces: 7 health entries, 8 animators, 128 layers
		/// and 2048 parameters. Oversized counts therefore fail before any read loop starts, and
		/// the final validation catches non-finite values and bad layer indices.
		/// </summary>
		private static DemoBotState ReadBotState(BinaryReader r, List<string> s, byte version)
		{
			if (!r.ReadBoolean()) return null;
			var b = new DemoBotState { Brain = RS(r, s, version), BrainState = RS(r, s, version), EnemyId = RS(r, s, version), OwnerState = r.ReadInt32(), StandByState = r.ReadInt32(), Decision = r.ReadInt32(), MovementState = r.ReadInt32(), InputDirection = RVec3(r), LookDirection = RVec3(r), HeadRotation = RVec3(r), EnemyPosition = RVec3(r), HasEnemy = r.ReadBoolean(), Aiming = r.ReadBoolean(), Sprinting = r.ReadBoolean(), Prone = r.ReadBoolean(), Complete = r.ReadBoolean() };
			var count = ReadBotCount(r, 7);
			for (var i = 0; i < count; i++) b.Health.Add(new DemoBotHealth { BodyPart = r.ReadInt32(), Current = r.ReadSingle(), Maximum = r.ReadSingle() });
			count = ReadBotCount(r, 8);
			for (var i = 0; i < count; i++)
			{
				var a = new DemoBotAnimator { Channel = RS(r, s, version), Backend = RS(r, s, version), Enabled = r.ReadBoolean(), Complete = r.ReadBoolean(), Speed = r.ReadSingle() };
				var layers = ReadBotCount(r, 128); for (var j = 0; j < layers; j++) a.Layers.Add(new DemoBotAnimationLayer { Layer = r.ReadInt32(), StateHash = r.ReadInt32(), NormalizedTime = r.ReadSingle(), Weight = r.ReadSingle(), InTransition = r.ReadBoolean(), NextStateHash = r.ReadInt32(), NextNormalizedTime = r.ReadSingle() });
				var parameters = ReadBotCount(r, 2048); for (var j = 0; j < parameters; j++)
				{
					var p = new DemoAnimatorParameterState { Hash = r.ReadInt32(), Type = r.ReadByte() };
					// Type 4 carries a bool. Any type other than 1, 3 or 4 stops the read, because
					// the size of its value is unknown.
					if (p.Type == 1) p.FloatValue = r.ReadSingle(); else if (p.Type == 3) p.IntValue = r.ReadInt32(); else if (p.Type == 4) p.BoolValue = r.ReadBoolean(); else throw new InvalidDataException("Unknown bot animator parameter type.");
					a.Parameters.Add(p);
				}
				b.Animators.Add(a);
			}
			ValidateBotState(b);
			return b;
		}
		/// <summary>
		/// Reads a 7-bit varint, low group first, of at most five bytes, and rejects it if it
		/// exceeds max. Unlike ReadVarInt, it bounds both the byte count and the value. Example:
		/// with max 7, byte 0x07 returns 7 while 0x08 throws; the bytes 0xAC 0x02 decode to 300.
		/// </summary>
		private static int ReadBotCount(BinaryReader r, int max)
		{
			uint value = 0;
			for (var shift = 0; shift < 35; shift += 7)
			{
				var next = r.ReadByte();
				// The fifth byte sits at bit 28. It may carry only its low three bits and no
				// continuation flag, which caps the value at 31 bits so the cast to int stays
				// non-negative.
				if (shift == 28 && (next & 0xF8) != 0) break;
				value |= (uint)(next & 0x7F) << shift;
				if ((next & 0x80) == 0)
				{
					if (value > max) break;
					return (int)value;
				}
			}
			// Reached for a value above max, or for a fifth byte that is too wide or flagged as
			// continued.
			throw new InvalidDataException("Bot capture count exceeds its limit.");
		}
		/// <summary>
		/// Rejects bot captures whose counts exceed the reader's ceilings, or whose vectors, health
		/// values, animator speeds, layer times or weights are NaN or infinite. Layer indices must
		/// lie in 0 to 127. The check runs on both write and read, so the writer never emits a
		/// capture that the reader's validation would refuse.
		/// </summary>
		private static void ValidateBotState(DemoBotState b)
		{
			if (Count(b.Health) > 7 || Count(b.Animators) > 8 || !SPTVFXDemoController.FinitePoseVector((Vector3)b.InputDirection) || !SPTVFXDemoController.FinitePoseVector((Vector3)b.LookDirection) || !SPTVFXDemoController.FinitePoseVector((Vector3)b.HeadRotation) || !SPTVFXDemoController.FinitePoseVector((Vector3)b.EnemyPosition)) throw new InvalidDataException("Invalid bot capture.");
			if (b.Health != null) foreach (var h in b.Health) if (!BotFinite(h.Current) || !BotFinite(h.Maximum)) throw new InvalidDataException("Invalid bot health.");
			if (b.Animators != null) foreach (var a in b.Animators)
			{
				if (a == null || !BotFinite(a.Speed) || Count(a.Layers) > 128 || Count(a.Parameters) > 2048) throw new InvalidDataException("Invalid bot animator.");
				if (a.Layers != null) foreach (var l in a.Layers) if (l.Layer < 0 || l.Layer >= 128 || !BotFinite(l.NormalizedTime) || !BotFinite(l.NextNormalizedTime) || !BotFinite(l.Weight)) throw new InvalidDataException("Invalid bot animation layer.");
				// FloatValue is checked for every parameter type, not only floats, so int and bool
				// parameters must still carry a finite FloatValue.
				if (a.Parameters != null) foreach (var p in a.Parameters) if ((p.Type != 1 && p.Type != 3 && p.Type != 4) || !BotFinite(p.FloatValue)) throw new InvalidDataException("Invalid bot animation parameter.");
			}
		}
		private static bool BotFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
		/// <summary>
		/// Produces a complete file: the magic with the current version byte, followed by the body
		/// in the newest layout.
		/// </summary>
		internal static void Write(BinaryWriter w, SPTVFXDemoProject project)
		{
			w.Write(Magic, 0, Magic.Length);
			WriteBody(w, project);
		}

		/// <summary>
		/// Expects the caller to have consumed the magic already. binaryVersion is the magic's last
		/// byte and selects which optional fields ReadBody reads.
		/// </summary>
		internal static SPTVFXDemoProject ReadAfterMagic(BinaryReader r, byte binaryVersion)
		{
			return ReadBody(r, binaryVersion);
		}

		/// <summary>
		/// Checks the four signature bytes and that the version byte lies between 2 and the current
		/// version. Example: with a current byte of 37, versions 2 through 37 pass, while 1 or 38
		/// fail.
		/// </summary>
		internal static bool IsSupportedMagic(byte[] candidate)
		{
			return candidate != null
				&& candidate.Length >= Magic.Length
				&& candidate[0] == Magic[0]
				&& candidate[1] == Magic[1]
				&& candidate[2] == Magic[2]
				&& candidate[3] == Magic[3]
				&& candidate[4] >= 2
				&& candidate[4] <= Magic[4];
		}

		/// <summary>
		/// Writes the body fields in exactly the order ReadBody consumes them for the current
		/// version. One string map spans the whole body, so intern ids depend on this order. Moving
		/// or inserting a WS call shifts every later id, and the change must be mirrored in
		/// ReadBody.
		/// </summary>
		private static void WriteBody(BinaryWriter w, SPTVFXDemoProject p)
		{
			// Pose actors are checked against actors and tracks before any body bytes are written,
			// so an inconsistent project throws with only the magic emitted.
			PoseActorData.Validate(p.PoseActors, p.Actors); PoseActorData.ValidateTracks(p.PoseActors, p.Tracks);
			var strings = new Dictionary<string, int>();
			w.Write(p.FormatVersion); WS(w, p.ProjectName, strings); WS(w, p.MapId, strings);
			WS(w, p.PrimaryActorId, strings); WS(w, p.CreatedUtc, strings); w.Write(p.Duration);
			// The two pose stream counts go in the header, ahead of the actor list, so
			// TryReadV10StreamHeader can obtain them without decoding the streams.
			// ReadRecordingStream later checks each pose stream against them.
			w.Write(p.SampleRate); w.Write(p.PrimaryActorSampleRate); w.Write(p.PrimaryWeaponSampleRate); w.Write(p.SparseWorldState); WriteVarInt(w, Count(p.PrimaryActorFrames)); WriteVarInt(w, Count(p.PrimaryWeaponFrames));
			WriteVarInt(w, Count(p.Actors));
			if (p.Actors != null) foreach (var a in p.Actors) WriteActorDef(w, a, strings);
			WriteVarInt(w, Count(p.Grenades));
			if (p.Grenades != null) foreach (var g in p.Grenades) WriteGrenade(w, g, strings);
			// All three frame streams use the chunked encoding; only the world stream may carry
			// sparse baselines.
			WriteRecordingStream(w, p.Frames, p.SparseWorldState);
			WriteRecordingStream(w, p.PrimaryActorFrames, false);
			WriteRecordingStream(w, p.PrimaryWeaponFrames, false);
			WriteVarInt(w, Count(p.Events));
			if (p.Events != null) foreach (var e in p.Events) WriteEvent(w, e, strings);
			WriteVarInt(w, Count(p.Tracks));
			if (p.Tracks != null) foreach (var t in p.Tracks) WriteTrack(w, t, strings);
			WriteExport(w, p.Export, strings);
			WriteVarInt(w, Count(p.PoseActors));
			if (p.PoseActors != null) foreach (var a in p.PoseActors)
			{
				WS(w, a.Id, strings); WS(w, a.Name, strings); WS(w, a.SourceActorId, strings);
				WS(w, a.WeaponItemId, strings); WS(w, a.WeaponTemplate, strings); w.Write(a.HideSource);
				WriteActorPose(w, a.BasePose, strings); w.Write(a.ShowWeapon); w.Write(a.EquipmentLights); WriteBoneList(w, a.WeaponParts, strings); WVec3(w, a.WeaponScale);
				w.Write(a.Animation != null);
				if (a.Animation != null) { var am = a.Animation; WS(w, am.Clip, strings); w.Write(am.Enabled); w.Write(am.Loop); w.Write(am.Start); w.Write(am.Speed); w.Write(am.Offset); WriteActorPose(w, am.ReferencePose, strings); }
				w.Write(a.Appearance != null);
				if (a.Appearance != null) WriteActorDef(w, a.Appearance, strings);
				// Clip placements are stored as JSON text. WS writes JSON that begins with a brace
				// or bracket inline, outside the intern table.
				WS(w, Newtonsoft.Json.JsonConvert.SerializeObject(a.AnimationClips), strings);
			}
		}

		/// <summary>
		/// Reads a body written at binaryVersion. Each version check skips a field that newer files
		/// added, so older files keep the default for it. The checks must stay in the same relative
		/// order as the writes. Pose actors are validated against actors and tracks only after
		/// everything has been read.
		/// </summary>
		private static SPTVFXDemoProject ReadBody(BinaryReader r, byte binaryVersion)
		{
			var strings = new List<string>();
			var p = new SPTVFXDemoProject();
			p.FormatVersion = r.ReadInt32();
			p.ProjectName = RS(r, strings, binaryVersion);
			p.MapId = RS(r, strings, binaryVersion);
			p.PrimaryActorId = RS(r, strings, binaryVersion);
			p.CreatedUtc = RS(r, strings, binaryVersion);
			p.Duration = r.ReadSingle();
			p.SampleRate = r.ReadSingle();

			int primaryActorFrameCount = 0;
			int primaryWeaponFrameCount = 0;
			// Version 10 added the per-stream sample rates before the sparse flag and the two
			// stream frame counts after it, matching WriteBody's field order.
			if (binaryVersion >= 10)
			{
				p.PrimaryActorSampleRate = r.ReadSingle();
				p.PrimaryWeaponSampleRate = r.ReadSingle();
			}
			// The && short-circuits, so pre-6 files consume no byte here and are treated as
			// non-sparse.
			p.SparseWorldState = binaryVersion >= 6 && r.ReadBoolean();
			if (binaryVersion >= 10)
			{
				primaryActorFrameCount = ReadVarInt(r);
				primaryWeaponFrameCount = ReadVarInt(r);
			}

			int count = ReadVarInt(r);
			p.Actors = new List<DemoActorDefinition>();
			for (int i = 0; i < count; i++) p.Actors.Add(ReadActorDef(r, strings, binaryVersion));

			count = ReadVarInt(r);
			p.Grenades = new List<DemoGrenadeTrack>();
			for (int i = 0; i < count; i++) p.Grenades.Add(ReadGrenade(r, strings, binaryVersion));

			// From version 32 all three streams are chunked. The world stream has no expected
			// count, while the pose streams must match the header counts read above.
			if (binaryVersion >= 32)
			{
				p.Frames = ReadRecordingStream<DemoWorldFrame>(r);
				p.PrimaryActorFrames = ReadRecordingStream<DemoPoseFrame>(r, primaryActorFrameCount);
				p.PrimaryWeaponFrames = ReadRecordingStream<DemoPoseFrame>(r, primaryWeaponFrameCount);
			}
			else
			{
				count = ReadVarInt(r);
				p.Frames = new List<DemoWorldFrame>();
				for (int i = 0; i < count; i++) p.Frames.Add(ReadFrame(r, strings, binaryVersion));
			}
			// Versions 10 to 31 stored pose frames inline after the world frames. Files before 10
			// had none, so they get empty lists.
			if (binaryVersion >= 10 && binaryVersion < 32)
			{
				p.PrimaryActorFrames = ReadPoseFrames(r, strings, binaryVersion, primaryActorFrameCount);
				p.PrimaryWeaponFrames = ReadPoseFrames(r, strings, binaryVersion, primaryWeaponFrameCount);
			}
			else if (binaryVersion < 10)
			{
				p.PrimaryActorFrames = new List<DemoPoseFrame>();
				p.PrimaryWeaponFrames = new List<DemoPoseFrame>();
			}

			count = ReadVarInt(r);
			p.Events = new List<DemoEvent>();
			for (int i = 0; i < count; i++) p.Events.Add(ReadEvent(r, strings, binaryVersion));

			count = ReadVarInt(r);
			p.Tracks = new List<DemoTimelineTrack>();
			for (int i = 0; i < count; i++) p.Tracks.Add(ReadTrack(r, strings, binaryVersion));

			p.Export = ReadExport(r, strings, binaryVersion);

			if (binaryVersion >= 16)
			{
				var poseCount = ReadVarInt(r);
				// The pose actor count is capped at 64; a larger value is treated as corrupt data.
				if (poseCount < 0 || poseCount > 64) throw new InvalidDataException("Too many pose actors in this project.");
				for (int i = 0; i < poseCount; i++)
				{
					var pose = new DemoPoseActor { Id = RS(r, strings, binaryVersion), Name = RS(r, strings, binaryVersion), SourceActorId = RS(r, strings, binaryVersion), WeaponItemId = RS(r, strings, binaryVersion), WeaponTemplate = RS(r, strings, binaryVersion), HideSource = r.ReadBoolean(), BasePose = ReadActorPose(r, strings, binaryVersion) };
					if (binaryVersion >= 17)
					{
						pose.ShowWeapon = r.ReadBoolean(); pose.EquipmentLights = r.ReadBoolean();
						var parts = ReadVarInt(r); if (parts < 0 || parts > 2048) throw new InvalidDataException("Pose weapon exceeds the part limit.");
						for (var j = 0; j < parts; j++) pose.WeaponParts.Add(ReadBone(r, strings, binaryVersion));
						pose.WeaponScale = RVec3(r);
						if (r.ReadBoolean()) pose.Animation = new DemoPoseAnimation { Clip = RS(r, strings, binaryVersion), Enabled = r.ReadBoolean(), Loop = r.ReadBoolean(), Start = r.ReadSingle(), Speed = r.ReadSingle(), Offset = r.ReadSingle(), ReferencePose = ReadActorPose(r, strings, binaryVersion) };
					}
					if (binaryVersion >= 27 && r.ReadBoolean()) pose.Appearance = ReadActorDef(r, strings, binaryVersion);
					// The JSON deserializer limits nesting depth to 64 while reading clip
					// placements.
					if (binaryVersion >= 33) pose.AnimationClips = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ActorAnimationPlacement>>(RS(r, strings, binaryVersion), new Newtonsoft.Json.JsonSerializerSettings { MaxDepth = 64 });
					p.PoseActors.Add(pose);
				}
				// Runs the same checks WriteBody runs before saving, so a loaded project meets the
				// rules a saved one did.
				PoseActorData.Validate(p.PoseActors, p.Actors); PoseActorData.ValidateTracks(p.PoseActors, p.Tracks);
			}
			return p;
		}

		/// <summary>
		/// Re-reads the start of a body to obtain the two pose stream frame counts without decoding
		/// anything else. The reader must be positioned at the start of the body, and the skipped
		/// fields mirror WriteBody's header, so they must change with it. Versions before 10 have
		/// no such fields and return false with zero counts.
		/// </summary>
		internal static bool TryReadV10StreamHeader(BinaryReader r, byte binaryVersion, out int primaryActorFrames, out int primaryWeaponFrames)
		{
			primaryActorFrames = 0;
			primaryWeaponFrames = 0;
			if (binaryVersion < 10) return false;
			// A fresh string table is enough, because the strings are read only to advance the
			// reader.
			var strings = new List<string>();
			r.ReadInt32();
			RS(r, strings, binaryVersion);
			RS(r, strings, binaryVersion);
			RS(r, strings, binaryVersion);
			RS(r, strings, binaryVersion);
			// These are Duration, the world sample rate and the two per-stream rates; the boolean
			// after them is the sparse flag.
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadBoolean();
			primaryActorFrames = ReadVarInt(r);
			primaryWeaponFrames = ReadVarInt(r);
			return true;
		}

		/// <summary>
		/// Reads the inline pose stream of versions 10 to 31. The payload count must equal the
		/// header count; a mismatch fails with both numbers in the message.
		/// </summary>
		private static List<DemoPoseFrame> ReadPoseFrames(BinaryReader r, List<string> strings, byte binaryVersion, int expectedCount)
		{
			var count = ReadVarInt(r);
			if (count != expectedCount) throw new InvalidDataException("pose stream count mismatch: header=" + expectedCount + " payload=" + count);
			var frames = new List<DemoPoseFrame>();
			for (var i = 0; i < count; i++) frames.Add(new DemoPoseFrame { Time = r.ReadSingle(), Actor = ReadActorState(r, strings, binaryVersion), CameraPosition = RVec3(r), CameraRotation = RQuat(r), CameraFov = r.ReadSingle(), CameraNearClipPlane = r.ReadSingle(), CameraFarClipPlane = r.ReadSingle() });
			return frames;
		}

		private static void WriteActorDef(BinaryWriter w, DemoActorDefinition a, Dictionary<string, int> s)
		{
			WS(w, a.Id, s); WS(w, a.Name, s); WS(w, a.Side, s); WS(w, a.Role, s);
			WS(w, a.InitialWeaponItemId, s); WS(w, a.InitialWeaponTemplate, s);
			WS(w, a.InitialWeaponName, s); WS(w, a.ProfileJson, s);
			WS(w, a.ProfileCaptureMethod, s); WS(w, a.ProfileCaptureError, s);
			w.Write(a.NativeReady); w.Write(a.InventoryItemCount);
			WriteStringList(w, a.CustomizationIds, s);
			WriteStringList(w, a.CustomizationBundlePaths, s);
			WriteVarInt(w, Count(a.Loadout));
			if (a.Loadout != null) foreach (var i in a.Loadout)
			{
				WS(w, i.Id, s); WS(w, i.TemplateId, s); WS(w, i.ParentId, s);
				WS(w, i.Container, s); w.Write(i.StackCount);
			}
		}
		/// <summary>
		/// Reads an actor definition. The two customization lists exist only from version 4 and are
		/// not read from older files.
		/// </summary>
		private static DemoActorDefinition ReadActorDef(BinaryReader r, List<string> s, byte binaryVersion)
		{
			var a = new DemoActorDefinition { Id = RS(r, s, binaryVersion), Name = RS(r, s, binaryVersion), Side = RS(r, s, binaryVersion), Role = RS(r, s, binaryVersion), InitialWeaponItemId = RS(r, s, binaryVersion), InitialWeaponTemplate = RS(r, s, binaryVersion), InitialWeaponName = RS(r, s, binaryVersion), ProfileJson = RS(r, s, binaryVersion), ProfileCaptureMethod = RS(r, s, binaryVersion), ProfileCaptureError = RS(r, s, binaryVersion), NativeReady = r.ReadBoolean(), InventoryItemCount = r.ReadInt32() };
			if (binaryVersion >= 4)
			{
				a.CustomizationIds = ReadStringList(r, s, binaryVersion);
				a.CustomizationBundlePaths = ReadStringList(r, s, binaryVersion);
			}
			var loadoutCount = ReadVarInt(r);
			a.Loadout = new List<DemoLoadoutItem>();
			for (int j = 0; j < loadoutCount; j++) a.Loadout.Add(new DemoLoadoutItem { Id = RS(r, s, binaryVersion), TemplateId = RS(r, s, binaryVersion), ParentId = RS(r, s, binaryVersion), Container = RS(r, s, binaryVersion), StackCount = r.ReadInt32() });
			return a;
		}

		/// <summary>
		/// Writes one world frame in the newest layout. It serves chunk baselines and chunk
		/// samples, which ReadFrame decodes with version 31 rules.
		/// </summary>
		private static void WriteFrame(BinaryWriter w, DemoWorldFrame f, Dictionary<string, int> s)
		{
			w.Write(f.Time); w.Write(f.WorldClockTicks);
			WVec3(w, f.CameraPosition); WQuat(w, f.CameraRotation);
			w.Write(f.CameraFov); w.Write(f.CameraNearClipPlane); w.Write(f.CameraFarClipPlane);
			w.Write(f.OpticActive); w.Write(f.OpticSightIndex); w.Write(f.OpticFov);
			w.Write(f.SimulationScale); WS(w, f.WeatherPreset, s);
			WriteVarInt(w, Count(f.Actors));
			if (f.Actors != null) foreach (var a in f.Actors) WriteActorState(w, a, s);
			WriteVarInt(w, Count(f.Doors));
			if (f.Doors != null) foreach (var d in f.Doors) { WS(w, d.Id, s); w.Write(d.State); w.Write(d.Angle); }
			WriteVarInt(w, Count(f.Props));
			if (f.Props != null) foreach (var p in f.Props) { WS(w, p.Id, s); w.Write(p.Exists); w.Write(p.Active); w.Write(p.Visible); WVec3(w, p.Position); WQuat(w, p.Rotation); }
			w.Write(f.BtrActive); WVec3(w, f.BtrPosition); WQuat(w, f.BtrRotation);
			// ReadFrame takes BtrState, BtrRouteState, BtrMoveDirection and both side states as
			// single bytes, so these fields must stay one byte wide for the layout to line up.
			w.Write(f.BtrTurretRotation); w.Write(f.BtrGunsBlockRotation); w.Write(f.BtrState);
			w.Write(f.BtrRouteState); w.Write(f.BtrMoveDirection); w.Write(f.BtrCurrentSpeed);
			w.Write(f.BtrMoveSpeed); w.Write(f.BtrLeftSideState); w.Write(f.BtrRightSideState);
		}
		/// <summary>
		/// Reads one world frame. Optic fields changed shape in version 9, and vehicle fields start
		/// at version 5.
		/// </summary>
		private static DemoWorldFrame ReadFrame(BinaryReader r, List<string> s, byte binaryVersion)
		{
			var frame = new DemoWorldFrame
			{
				Time = r.ReadSingle(), WorldClockTicks = r.ReadInt64(),
				CameraPosition = RVec3(r), CameraRotation = RQuat(r),
				CameraFov = r.ReadSingle(), CameraNearClipPlane = r.ReadSingle(), CameraFarClipPlane = r.ReadSingle(),
				OpticActive = r.ReadBoolean()
			};
			if (binaryVersion >= 9)
			{
				frame.OpticSightIndex = r.ReadInt32(); frame.OpticFov = r.ReadSingle();
			}
			else
			{
				// Files before version 9 held a longer optic block. Its fields are read only to
				// advance the stream, except OpticFov, which is kept; OpticSightIndex is set to
				// -1.
				RVec3(r); RQuat(r); frame.OpticFov = r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadSingle(); r.ReadInt32(); r.ReadInt32(); r.ReadSingle(); r.ReadInt32(); RVec3(r); r.ReadSingle(); r.ReadBoolean(); r.ReadBoolean(); frame.OpticSightIndex = -1;
			}
			frame.SimulationScale = r.ReadSingle(); frame.WeatherPreset = RS(r, s, binaryVersion);

			var count = ReadVarInt(r);
			frame.Actors = new List<DemoActorState>();
			for (int i = 0; i < count; i++) frame.Actors.Add(ReadActorState(r, s, binaryVersion));

			count = ReadVarInt(r);
			frame.Doors = new List<DemoDoorState>();
			for (int i = 0; i < count; i++) frame.Doors.Add(new DemoDoorState { Id = RS(r, s, binaryVersion), State = r.ReadInt32(), Angle = r.ReadSingle() });

			count = ReadVarInt(r);
			frame.Props = new List<DemoWorldPropState>();
			for (int i = 0; i < count; i++) frame.Props.Add(new DemoWorldPropState { Id = RS(r, s, binaryVersion), Exists = r.ReadBoolean(), Active = r.ReadBoolean(), Visible = r.ReadBoolean(), Position = RVec3(r), Rotation = RQuat(r) });
			// Vehicle state arrived in version 5; frames from older files leave these fields at
			// their defaults.
			if (binaryVersion >= 5)
			{
				frame.BtrActive = r.ReadBoolean();
				frame.BtrPosition = RVec3(r);
				frame.BtrRotation = RQuat(r);
				frame.BtrTurretRotation = r.ReadSingle();
				frame.BtrGunsBlockRotation = r.ReadSingle();
				frame.BtrState = r.ReadByte();
				frame.BtrRouteState = r.ReadByte();
				frame.BtrMoveDirection = r.ReadByte();
				frame.BtrCurrentSpeed = r.ReadSingle();
				frame.BtrMoveSpeed = r.ReadSingle();
				frame.BtrLeftSideState = r.ReadByte();
				frame.BtrRightSideState = r.ReadByte();
			}
			return frame;
		}

		/// <summary>
		/// Writes one actor state in the newest layout. The optional bot capture is the last field,
		/// and ReadActorState reads it only from version 31.
		/// </summary>
		private static void WriteActorState(BinaryWriter w, DemoActorState a, Dictionary<string, int> s)
		{
			WS(w, a.Id, s); WVec3(w, a.Position); WQuat(w, a.Rotation); w.Write(a.Alive);
			WS(w, a.WeaponItemId, s); WS(w, a.WeaponTemplate, s); WVec3(w, a.Velocity);
			w.Write(a.PoseLevel); w.Write(a.Speed); w.Write(a.HasWeaponPose);
			WVec3(w, a.WeaponPosition); WQuat(w, a.WeaponRotation);
			w.Write(a.HasWeaponVisualAnchor); WVec3(w, a.WeaponVisualAnchorPosition); WQuat(w, a.WeaponVisualAnchorRotation);
			WriteBoneList(w, a.WeaponTransforms, s);
			WriteVarInt(w, Count(a.Animation));
			if (a.Animation != null) foreach (var an in a.Animation) { w.Write(an.Layer); w.Write(an.StateHash); w.Write(an.NormalizedTime); w.Write(an.Weight); }
			WriteVarInt(w, Count(a.AnimatorParameters));
			// Parameter values follow Unity's AnimatorControllerParameterType: Float writes a
			// float, Int an int, and every other type, including Bool and Trigger, a bool. The
			// reader applies the same split.
			if (a.AnimatorParameters != null) foreach (var p in a.AnimatorParameters) { w.Write(p.Hash); w.Write(p.Type); var t = (UnityEngine.AnimatorControllerParameterType)p.Type; if (t == UnityEngine.AnimatorControllerParameterType.Float) w.Write(p.FloatValue); else if (t == UnityEngine.AnimatorControllerParameterType.Int) w.Write(p.IntValue); else w.Write(p.BoolValue); }
			WriteBoneList(w, a.Bones, s); WriteBoneList(w, a.HandsBones, s); WriteBoneList(w, a.WeaponGripBones, s); w.Write(a.FullBodyPose);
			WriteBotState(w, a.Bot, s);
		}
		/// <summary>
		/// Reads one actor state. Layer weights and animator parameters begin at version 8,
		/// FullBodyPose at 10 and the bot capture at 31.
		/// </summary>
		private static DemoActorState ReadActorState(BinaryReader r, List<string> s, byte binaryVersion)
		{
			var a = new DemoActorState
			{
				Id = RS(r, s, binaryVersion), Position = RVec3(r), Rotation = RQuat(r), Alive = r.ReadBoolean(),
				WeaponItemId = RS(r, s, binaryVersion), WeaponTemplate = RS(r, s, binaryVersion), Velocity = RVec3(r),
				PoseLevel = r.ReadSingle(), Speed = r.ReadSingle(), HasWeaponPose = r.ReadBoolean(),
				WeaponPosition = RVec3(r), WeaponRotation = RQuat(r),
				HasWeaponVisualAnchor = r.ReadBoolean(), WeaponVisualAnchorPosition = RVec3(r), WeaponVisualAnchorRotation = RQuat(r)
			};
			a.WeaponTransforms = ReadBoneList(r, s, binaryVersion);
			var n = ReadVarInt(r);
			a.Animation = new List<DemoAnimationLayerState>();
			for (int i = 0; i < n; i++)
			{
				var l = new DemoAnimationLayerState { Layer = r.ReadInt32(), StateHash = r.ReadInt32(), NormalizedTime = r.ReadSingle() };
				// HasWeight records that the weight came from the file; layers from pre-8 files
				// have no stored weight.
				if (binaryVersion >= 8) { l.Weight = r.ReadSingle(); l.HasWeight = true; }
				a.Animation.Add(l);
			}
			if (binaryVersion >= 8)
			{
				n = ReadVarInt(r);
				a.AnimatorParameters = new List<DemoAnimatorParameterState>();
				for (int i = 0; i < n; i++)
				{
					var p = new DemoAnimatorParameterState { Hash = r.ReadInt32(), Type = r.ReadByte() };
					var t = (UnityEngine.AnimatorControllerParameterType)p.Type;
					if (t == UnityEngine.AnimatorControllerParameterType.Float) p.FloatValue = r.ReadSingle(); else if (t == UnityEngine.AnimatorControllerParameterType.Int) p.IntValue = r.ReadInt32(); else p.BoolValue = r.ReadBoolean();
					a.AnimatorParameters.Add(p);
				}
			}
			else a.AnimatorParameters = new List<DemoAnimatorParameterState>();
			a.Bones = ReadBoneList(r, s, binaryVersion); a.HandsBones = ReadBoneList(r, s, binaryVersion); a.WeaponGripBones = ReadBoneList(r, s, binaryVersion);
			if (binaryVersion >= 10) a.FullBodyPose = r.ReadBoolean();
			if (binaryVersion >= 31) a.Bot = ReadBotState(r, s, binaryVersion);
			return a;
		}

		/// <summary>
		/// Inside a recording chunk the string map is a ChunkWriteStrings, and bone lists go
		/// through shared layouts. Elsewhere a list is written as a count followed by a path and
		/// values per bone. A null list is written as count 0 and reads back as an empty list.
		/// </summary>
		private static void WriteBoneList(BinaryWriter w, List<DemoBonePose> list, Dictionary<string, int> s)
		{
			if (s is ChunkWriteStrings chunk) { WriteChunkBones(w, list, chunk); return; }
			WriteVarInt(w, Count(list));
			if (list == null) return;
			foreach (var b in list) WriteBone(w, b, s);
		}
		/// <summary>
		/// Mirrors WriteBoneList: a ChunkReadStrings table selects layout decoding, otherwise the
		/// list is read as a count of path-and-value entries.
		/// </summary>
		private static List<DemoBonePose> ReadBoneList(BinaryReader r, List<string> s, byte binaryVersion)
		{
			if (s is ChunkReadStrings chunk) return ReadChunkBones(r, chunk);
			var c = ReadVarInt(r);
			var list = new List<DemoBonePose>();
			for (int i = 0; i < c; i++) list.Add(ReadBone(r, s, binaryVersion));
			return list;
		}

		private static void WriteBone(BinaryWriter w, DemoBonePose b, Dictionary<string, int> s)
		{
			WS(w, b.Path, s); WriteBoneValue(w, b);
		}
		/// <summary>
		/// Writes one bone's pose values without its path, so chunk layouts can store paths once
		/// per rig.
		/// </summary>
		private static void WriteBoneValue(BinaryWriter w, DemoBonePose b)
		{
			WVec3(w, b.LocalPosition); WQuat(w, b.LocalRotation);
			// Flag bits are 1 Active, 2 HasScale, 4 HasActiveState and 8 HasWorldPose. Scale and
			// world pose follow only when their bits are set. Example: an active bone with scale
			// gets flags 3 and twelve extra bytes of scale.
			byte flags = 0; if (b.Active) flags |= 1; if (b.HasScale) flags |= 2; if (b.HasActiveState) flags |= 4; if (b.HasWorldPose) flags |= 8;
			w.Write(flags);
			if (b.HasScale) WVec3(w, b.LocalScale);
			if (b.HasWorldPose) { WVec3(w, b.WorldPosition); WQuat(w, b.WorldRotation); }
		}
		private static DemoBonePose ReadBone(BinaryReader r, List<string> s, byte binaryVersion)
		{
			return ReadBoneValue(r, RS(r, s, binaryVersion));
		}
		/// <summary>
		/// Reads the values WriteBoneValue wrote and attaches the given path. The flags byte
		/// decides whether scale and world-pose bytes follow, so a wrong flag misaligns every read
		/// after it.
		/// </summary>
		private static DemoBonePose ReadBoneValue(BinaryReader r, string path)
		{
			var b = new DemoBonePose { Path = path, LocalPosition = RVec3(r), LocalRotation = RQuat(r) };
			var flags = r.ReadByte();
			b.Active = (flags & 1) != 0; b.HasScale = (flags & 2) != 0; b.HasActiveState = (flags & 4) != 0; b.HasWorldPose = (flags & 8) != 0;
			if (b.HasScale) b.LocalScale = RVec3(r);
			if (b.HasWorldPose) { b.WorldPosition = RVec3(r); b.WorldRotation = RQuat(r); }
			return b;
		}

		private static void WriteGrenade(BinaryWriter w, DemoGrenadeTrack g, Dictionary<string, int> s)
		{
			WS(w, g.Id, s); WS(w, g.ItemId, s); WS(w, g.TemplateId, s); WS(w, g.OwnerProfileId, s);
			WS(w, g.RuntimeType, s); WS(w, g.ExplosionEffect, s); w.Write(g.FuseSeconds); w.Write(g.SpawnTime); w.Write(g.DetonationTime);
			WriteVarInt(w, Count(g.Samples));
			if (g.Samples != null) foreach (var sm in g.Samples) WriteGrenadeSample(w, sm, s);
		}
		private static DemoGrenadeTrack ReadGrenade(BinaryReader r, List<string> s, byte binaryVersion)
		{
			var track = new DemoGrenadeTrack
			{
				Id = RS(r, s, binaryVersion), ItemId = RS(r, s, binaryVersion), TemplateId = RS(r, s, binaryVersion),
				OwnerProfileId = RS(r, s, binaryVersion), RuntimeType = RS(r, s, binaryVersion),
				ExplosionEffect = RS(r, s, binaryVersion), FuseSeconds = r.ReadSingle(), SpawnTime = r.ReadSingle(), DetonationTime = r.ReadSingle()
			};
			int count = ReadVarInt(r);
			track.Samples = new List<DemoGrenadeSample>();
			for (int i = 0; i < count; i++) track.Samples.Add(ReadGrenadeSample(r, s, binaryVersion));
			return track;
		}

		private static void WriteGrenadeSample(BinaryWriter w, DemoGrenadeSample sm, Dictionary<string, int> s)
		{
			w.Write(sm.Time); w.Write(sm.Active); w.Write(sm.Collision); w.Write(sm.Detonated); w.Write(sm.CollisionNumber);
			WVec3(w, sm.Position); WQuat(w, sm.Rotation); WVec3(w, sm.Velocity); WVec3(w, sm.AngularVelocity);
			WVec3(w, sm.ContactPoint); WVec3(w, sm.ContactNormal); w.Write(sm.HasVisualAnchor); WVec3(w, sm.VisualAnchorPosition); WQuat(w, sm.VisualAnchorRotation);
			WriteBoneList(w, sm.Parts, s);
		}
		private static DemoGrenadeSample ReadGrenadeSample(BinaryReader r, List<string> s, byte binaryVersion)
		{
			return new DemoGrenadeSample
			{
				Time = r.ReadSingle(), Active = r.ReadBoolean(), Collision = r.ReadBoolean(), Detonated = r.ReadBoolean(), CollisionNumber = r.ReadByte(),
				Position = RVec3(r), Rotation = RQuat(r), Velocity = RVec3(r), AngularVelocity = RVec3(r),
				ContactPoint = RVec3(r), ContactNormal = RVec3(r), HasVisualAnchor = r.ReadBoolean(), VisualAnchorPosition = RVec3(r), VisualAnchorRotation = RQuat(r),
				Parts = ReadBoneList(r, s, binaryVersion)
			};
		}

		/// <summary>
		/// Stores the common event fields, then a tag byte for the runtime payload type: 1 shot, 2
		/// muzzle flash, 3 audio, 4 effect, or 0 followed by the plain Payload string. The types
		/// are tested in that order and the first match wins.
		/// </summary>
		private static void WriteEvent(BinaryWriter w, DemoEvent e, Dictionary<string, int> s)
		{
			w.Write(e.Time); w.Write((int)e.Kind); WS(w, e.ActorId, s);
			var shot = e.RuntimePayload as DemoShotEvent;
			var muzzle = e.RuntimePayload as DemoMuzzleFlashEvent;
			var audio = e.RuntimePayload as DemoAudioEvent;
			var effect = e.RuntimePayload as DemoEffectEvent;
			if (shot != null) { w.Write((byte)1); WVec3(w, shot.Position); WVec3(w, shot.Direction); WS(w, shot.WeaponTemplate, s); return; }
			if (muzzle != null) { w.Write((byte)2); WVec3(w, muzzle.Position); w.Write(muzzle.Visible); w.Write(muzzle.SqrCameraDistance); w.Write(muzzle.Launcher); return; }
			if (audio != null) { w.Write((byte)3); WS(w, audio.ClipName, s); WVec3(w, audio.Position); w.Write(audio.Volume); w.Write(audio.MaxDistance); WS(w, audio.MixerGroup, s); w.Write(audio.Loop); w.Write(audio.IsWeaponReport); w.Write(audio.IsWeaponLoop); w.Write(audio.IsWeaponTail); w.Write(audio.Pitch); return; }
			if (effect != null) { w.Write((byte)4); WS(w, effect.EffectName, s); WVec3(w, effect.Position); WVec3(w, effect.Normal); w.Write(effect.MaterialType); w.Write(effect.WithDecal); w.Write(effect.Volume); w.Write(effect.IsKnife); w.Write(effect.IsHitPointVisible); w.Write(effect.IsGrenade); w.Write(effect.PointOfView); WS(w, effect.HitProfileId, s); return; }
			w.Write((byte)0); WS(w, e.Payload, s);
		}
		/// <summary>
		/// Reads an event. Before version 6 every event carried only a string payload, and audio
		/// pitch was added in version 7.
		/// </summary>
		private static DemoEvent ReadEvent(BinaryReader r, List<string> s, byte binaryVersion)
		{
			var e = new DemoEvent { Time = r.ReadSingle(), Kind = (DemoEventKind)r.ReadInt32(), ActorId = RS(r, s, binaryVersion) };
			if (binaryVersion < 6) { e.Payload = RS(r, s, binaryVersion); return e; }
			var kind = r.ReadByte();
			switch (kind)
			{
				case 1:
				e.RuntimePayload = new DemoShotEvent { Position = RVec3(r), Direction = RVec3(r), WeaponTemplate = RS(r, s, binaryVersion) }; break;
				case 2:
				e.RuntimePayload = new DemoMuzzleFlashEvent { Position = RVec3(r), Visible = r.ReadBoolean(), SqrCameraDistance = r.ReadSingle(), Launcher = r.ReadBoolean() }; break;
				case 3:
				{
					var a = new DemoAudioEvent { ClipName = RS(r, s, binaryVersion), Position = RVec3(r), Volume = r.ReadSingle(), MaxDistance = r.ReadSingle(), MixerGroup = RS(r, s, binaryVersion), Loop = r.ReadBoolean(), IsWeaponReport = r.ReadBoolean(), IsWeaponLoop = r.ReadBoolean(), IsWeaponTail = r.ReadBoolean() };
					if (binaryVersion >= 7) a.Pitch = r.ReadSingle(); e.RuntimePayload = a; break;
				}
				case 4:
				e.RuntimePayload = new DemoEffectEvent { EffectName = RS(r, s, binaryVersion), Position = RVec3(r), Normal = RVec3(r), MaterialType = r.ReadInt32(), WithDecal = r.ReadBoolean(), Volume = r.ReadSingle(), IsKnife = r.ReadBoolean(), IsHitPointVisible = r.ReadBoolean(), IsGrenade = r.ReadBoolean(), PointOfView = r.ReadInt32(), HitProfileId = RS(r, s, binaryVersion) }; break;
				// Tag 0 and any unrecognized tag read the plain string payload.
				default:
				e.Payload = RS(r, s, binaryVersion); break;
			}
			return e;
		}

		/// <summary>
		/// Validates the track, then writes it in the newest layout. Camera path interpolation must
		/// be 0, 1 or 2, and the cast to uint makes negative values fail the same test. Example: -1
		/// becomes 4294967295 and throws.
		/// </summary>
		private static void WriteTrack(BinaryWriter w, DemoTimelineTrack t, Dictionary<string, int> s)
		{
			if ((uint)(int)t.CameraPath > 2u) throw new InvalidDataException("Unknown camera path interpolation.");
			RouteMotionData.Validate(t);
			WS(w, t.Name, s); w.Write((int)t.Kind); w.Write(t.Enabled); WS(w, t.TargetKey, s); WS(w, t.TargetPath, s); WS(w, t.TargetName, s);
			w.Write(t.TargetIsLight); w.Write(t.SmoothMotionPath); w.Write(t.OrientToMotionPath);
			WVec3(w, t.MotionRotationOffset); w.Write(t.MotionBank); w.Write(t.ShowMotionPath);
			WriteActorAttachment(w, t, s); WriteRoute(w, t.Route);
			WriteDrive(w, t.Drive, s);
			w.Write((byte)t.CameraPath);
			WriteVarInt(w, Count(t.Keys));
			if (t.Keys != null) foreach (var k in t.Keys)
			{
				w.Write(k.Time); w.Write((int)k.Ease); w.Write(k.Value);
				WVec3(w, k.Position); WQuat(w, k.Rotation); WVec3(w, k.Scale); w.Write(k.Visible);
				w.Write(k.LightFlickerEnabled); WS(w, k.LightFlickerPreset, s); w.Write(k.LightFlickerAmount); w.Write(k.LightFlickerSpeed); w.Write(k.LightFlickerSeed);
				WriteCameraRig(w, k.CameraRig, s);
				WriteActorPose(w, k.ActorPose, s);
				w.Write(k.Fov); WS(w, k.Payload, s); w.Write(k.InHandle.x); w.Write(k.InHandle.y); w.Write(k.OutHandle.x); w.Write(k.OutHandle.y);
			}
		}
		/// <summary>
		/// Reads a track behind version gates: targeting and motion fields at 11, actor attachment
		/// at 18, route at 19, drive at 24 and camera path at 34. Keys gained scale and visibility
		/// at 11, light flicker at 12, camera rig at 13 and actor pose at 15. Route validation runs
		/// once the keys are read.
		/// </summary>
		private static DemoTimelineTrack ReadTrack(BinaryReader r, List<string> s, byte binaryVersion)
		{
			var t = new DemoTimelineTrack { Name = RS(r, s, binaryVersion), Kind = (DemoTrackKind)r.ReadInt32(), Enabled = r.ReadBoolean() };
			if (binaryVersion >= 11)
			{
				t.TargetKey = RS(r, s, binaryVersion); t.TargetPath = RS(r, s, binaryVersion);
				t.TargetName = RS(r, s, binaryVersion); t.TargetIsLight = r.ReadBoolean();
				t.SmoothMotionPath = r.ReadBoolean(); t.OrientToMotionPath = r.ReadBoolean();
				t.MotionRotationOffset = RVec3(r); t.MotionBank = r.ReadSingle(); t.ShowMotionPath = r.ReadBoolean();
			}
			if (binaryVersion >= 18) ReadActorAttachment(r, t, s, binaryVersion);
			if (binaryVersion >= 19) t.Route = ReadRoute(r, binaryVersion);
			if (binaryVersion >= 24) t.Drive = ReadDrive(r, s, binaryVersion);
			if (binaryVersion >= 34)
			{
				var path = r.ReadByte();
				if (path > 2) throw new InvalidDataException("Unknown camera path interpolation.");
				t.CameraPath = (DollyPathInterpolation)path;
			}
			var c = ReadVarInt(r);
			t.Keys = new List<DemoTimelineKey>();
			for (int i = 0; i < c; i++)
			{
				// Object initializers evaluate in source order, which is the stream order here.
				// For files before 11, no scale or visibility bytes are read: scale defaults to
				// one on each axis, and Visible is true through the short-circuit.
				var k = new DemoTimelineKey
				{
					Time = r.ReadSingle(), Ease = (DemoEase)r.ReadInt32(), Value = r.ReadSingle(), Position = RVec3(r), Rotation = RQuat(r),
					Scale = binaryVersion >= 11 ? RVec3(r) : new DemoVector3(1, 1, 1), Visible = binaryVersion < 11 || r.ReadBoolean()
				};
				if (binaryVersion >= 12) { k.LightFlickerEnabled = r.ReadBoolean(); k.LightFlickerPreset = RS(r, s, binaryVersion); k.LightFlickerAmount = r.ReadSingle(); k.LightFlickerSpeed = r.ReadSingle(); k.LightFlickerSeed = r.ReadInt32(); }
				if (binaryVersion >= 13) k.CameraRig = ReadCameraRig(r, s, binaryVersion);
				if (binaryVersion >= 15) k.ActorPose = ReadActorPose(r, s, binaryVersion);
				k.Fov = r.ReadSingle(); k.Payload = RS(r, s, binaryVersion);
				k.InHandle = new Vector2(r.ReadSingle(), r.ReadSingle()); k.OutHandle = new Vector2(r.ReadSingle(), r.ReadSingle());
				t.Keys.Add(k);
			}
			RouteMotionData.Validate(t);
			return t;
		}

		/// <summary>
		/// Writes the route with a presence flag. The audio block, including profile data and gear
		/// ratios, is written whenever a route exists; ReadRoute reads its parts from versions 21
		/// and 22.
		/// </summary>
		private static void WriteRoute(BinaryWriter w, DemoRouteMotion route)
		{
			w.Write(route != null); if (route == null) return;
			w.Write(route.Enabled); w.Write(route.Grounded); w.Write(route.StartTime);
			w.Write(route.SpeedMph); w.Write(route.HeightOffset); w.Write(route.Wheelbase);
			w.Write(route.TrackWidth); w.Write(route.WheelRadius); w.Write(route.AxleCenterZ);
			w.Write(route.SuspensionTravel); w.Write(route.ResponseDistance);
			w.Write(route.BodyMotion); w.Write(route.BodySmoothing);
			var audio = route.Audio;
			w.Write(audio.Enabled); w.Write(audio.GearChanges);
			w.Write(audio.Volume); w.Write(audio.Engine); w.Write(audio.Tires); w.Write(audio.Wind);
			w.Write(audio.Pitch); w.Write(audio.ShiftMph); w.Write(audio.Range);
			w.Write((byte)audio.Profile); w.Write(audio.FinalDrive); w.Write(audio.TireRadius);
			w.Write(audio.IdleRpm); w.Write(audio.ShiftRpm); w.Write(audio.ShiftTime); w.Write(audio.Variation);
			// The gear count is stored in one byte, and ReadRoute rejects counts outside 1 to 6.
			w.Write((byte)audio.GearRatios.Length);
			foreach (var ratio in audio.GearRatios) w.Write(ratio);
			w.Write(route.TurnSmoothing);
		}

		/// <summary>
		/// Reads a route. BodySmoothing defaults to 0.4 before version 20; audio settings start at
		/// 21, engine profile and gear ratios at 22, and TurnSmoothing at 23.
		/// </summary>
		private static DemoRouteMotion ReadRoute(BinaryReader r, byte binaryVersion)
		{
			if (!r.ReadBoolean()) return null;
			var route = new DemoRouteMotion
			{
				Enabled = r.ReadBoolean(), Grounded = r.ReadBoolean(), StartTime = r.ReadSingle(),
				SpeedMph = r.ReadSingle(), HeightOffset = r.ReadSingle(), Wheelbase = r.ReadSingle(),
				TrackWidth = r.ReadSingle(), WheelRadius = r.ReadSingle(), AxleCenterZ = r.ReadSingle(),
				SuspensionTravel = r.ReadSingle(), ResponseDistance = r.ReadSingle(),
				BodyMotion = r.ReadSingle(), BodySmoothing = binaryVersion >= 20 ? r.ReadSingle() : 0.4f
			};
			if (binaryVersion >= 21)
				route.Audio = new DemoRouteAudio
				{
					Enabled = r.ReadBoolean(), GearChanges = r.ReadBoolean(), Volume = r.ReadSingle(),
					Engine = r.ReadSingle(), Tires = r.ReadSingle(), Wind = r.ReadSingle(),
					Pitch = r.ReadSingle(), ShiftMph = r.ReadSingle(), Range = r.ReadSingle()
				};
			if (binaryVersion >= 22)
			{
				// The version 22 fields are written into the audio object that the version 21
				// block above created.
				var audio = route.Audio;
				audio.Profile = (DemoRouteEngineProfile)r.ReadByte(); audio.FinalDrive = r.ReadSingle();
				audio.TireRadius = r.ReadSingle(); audio.IdleRpm = r.ReadSingle(); audio.ShiftRpm = r.ReadSingle();
				audio.ShiftTime = r.ReadSingle(); audio.Variation = r.ReadSingle();
				var count = r.ReadByte();
				if (count < 1 || count > 6) throw new InvalidDataException("Invalid route gear count.");
				audio.GearRatios = new float[count];
				for (var i = 0; i < count; i++) audio.GearRatios[i] = r.ReadSingle();
			}
			if (binaryVersion >= 23) route.TurnSmoothing = r.ReadSingle();
			return route;
		}

		/// <summary>
		/// Validates the track's attachment before writing it; a null attachment writes only the
		/// presence flag.
		/// </summary>
		private static void WriteActorAttachment(BinaryWriter w, DemoTimelineTrack track, Dictionary<string, int> s)
		{
			ActorAttachmentData.Validate(track);
			var a = track.ActorAttachment;
			w.Write(a != null); if (a == null) return;
			WS(w, a.Kind, s); WS(w, a.ObjectKey, s); WS(w, a.ObjectPath, s); WS(w, a.TargetName, s);
			w.Write(a.FollowRotation);
			WVec3(w, a.ReferencePosition); WQuat(w, a.ReferenceRotation);
			WVec3(w, a.OffsetPosition); WQuat(w, a.OffsetRotation);
		}

		/// <summary>
		/// Reads an optional attachment into the track and validates it with the same check the
		/// writer uses.
		/// </summary>
		private static void ReadActorAttachment(BinaryReader r, DemoTimelineTrack track, List<string> s, byte version)
		{
			if (!r.ReadBoolean()) return;
			track.ActorAttachment = new SPTVFXLightAttachment
			{
				Kind = RS(r, s, version), ObjectKey = RS(r, s, version), ObjectPath = RS(r, s, version),
				TargetName = RS(r, s, version), FollowRotation = r.ReadBoolean(),
				ReferencePosition = RVec3(r), ReferenceRotation = RQuat(r),
				OffsetPosition = RVec3(r), OffsetRotation = RQuat(r)
			};
			ActorAttachmentData.Validate(track);
		}

		/// <summary>
		/// Writes an optional actor pose after validating it, so any pose in the file satisfies
		/// ValidateActorPose; the reader validates again after reading.
		/// </summary>
		private static void WriteActorPose(BinaryWriter w, DemoActorPoseState pose, Dictionary<string, int> s)
		{
			w.Write(pose != null); if (pose == null) return;
			ValidateActorPose(pose);
			w.Write(pose.Standalone); w.Write(pose.Grounded); w.Write(pose.Visible);
			WVec3(w, pose.Position); WQuat(w, pose.Rotation); w.Write(pose.Scale);
			WS(w, pose.WeaponKey, s); w.Write(pose.WeaponAtMount); WS(w, pose.WeaponBonePath, s);
			WVec3(w, pose.WeaponPosition); WQuat(w, pose.WeaponRotation);
			WriteVarInt(w, Count(pose.Bones));
			if (pose.Bones != null) foreach (var b in pose.Bones)
			{
				WS(w, b.Path, s); WVec3(w, b.Position); WQuat(w, b.Rotation); WVec3(w, b.Scale);
			}
			w.Write(pose.WeaponVisualAnchor);
		}

		/// <summary>
		/// Reads an optional pose. The bone count is checked before the list is allocated, and
		/// WeaponVisualAnchor is stored only from version 17.
		/// </summary>
		private static DemoActorPoseState ReadActorPose(BinaryReader r, List<string> s, byte version)
		{
			if (!r.ReadBoolean()) return null;
			var pose = new DemoActorPoseState
			{
				Standalone = r.ReadBoolean(), Grounded = r.ReadBoolean(), Visible = r.ReadBoolean(),
				Position = RVec3(r), Rotation = RQuat(r), Scale = r.ReadSingle(),
				WeaponKey = RS(r, s, version), WeaponAtMount = r.ReadBoolean(), WeaponBonePath = RS(r, s, version),
				WeaponPosition = RVec3(r), WeaponRotation = RQuat(r)
			};
			var count = ReadVarInt(r);
			if (count < 0 || count > 2048) throw new InvalidDataException("Actor pose exceeds the bone limit.");
			pose.Bones = new List<DemoActorPoseBone>(count);
			for (var i = 0; i < count; i++) pose.Bones.Add(new DemoActorPoseBone { Path = RS(r, s, version), Position = RVec3(r), Rotation = RQuat(r), Scale = RVec3(r) });
			if (version >= 17) pose.WeaponVisualAnchor = r.ReadBoolean();
			ValidateActorPose(pose);
			return pose;
		}

		/// <summary>
		/// An actor pose needs a finite scale between 0.05 and 10, finite positions and rotations
		/// of usable length. Each bone must be non-null, carry a unique ordinal path of 1 to 4096
		/// characters, have finite transforms and a strictly positive scale on every axis. Null
		/// poses and null bone lists pass.
		/// </summary>
		internal static void ValidateActorPose(DemoActorPoseState pose)
		{
			if (pose == null) return;
			if (!Finite(pose.Scale) || pose.Scale < .05f || pose.Scale > 10
				|| !ValidPoseVector(pose.Position) || !ValidPoseRotation(pose.Rotation)
				|| !ValidPoseVector(pose.WeaponPosition) || !ValidPoseRotation(pose.WeaponRotation))
				throw new InvalidDataException("Actor pose contains an invalid transform.");
			if (pose.Bones == null) return;
			if (pose.Bones.Count > 2048) throw new InvalidDataException("Actor pose exceeds the bone limit.");
			var paths = new HashSet<string>(StringComparer.Ordinal);
			foreach (var b in pose.Bones)
			{
				if (b == null || string.IsNullOrEmpty(b.Path) || b.Path.Length > 4096 || !paths.Add(b.Path)
					|| !ValidPoseVector(b.Position) || !ValidPoseRotation(b.Rotation) || !ValidPoseVector(b.Scale)
					|| b.Scale.X <= 0f || b.Scale.Y <= 0f || b.Scale.Z <= 0f)
					throw new InvalidDataException("Actor pose contains an invalid or duplicate bone.");
			}
		}
		private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
		private static bool ValidPoseVector(DemoVector3 v) { return Finite(v.X) && Finite(v.Y) && Finite(v.Z); }
		/// <summary>
		/// Accepts a quaternion whose squared length is finite and above 0.000001; it need not be
		/// normalized. Example: (0, 0, 0, 1) gives 1 and passes, while (0, 0, 0, 0) gives 0 and
		/// fails.
		/// </summary>
		private static bool ValidPoseRotation(DemoQuaternion q)
		{
			var m = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
			return Finite(m) && m > .000001f;
		}

		/// <summary>
		/// Writes an optional camera rig; the channel mask is stored as 16 bits.
		/// </summary>
		private static void WriteCameraRig(BinaryWriter w, DemoCameraRigState rig, Dictionary<string, int> s)
		{
			w.Write(rig != null); if (rig == null) return;
			w.Write((ushort)rig.KeyedChannels);
			w.Write(rig.FocusEnabled);
			w.Write(rig.LookAtEnabled);
			w.Write(rig.FollowEnabled);
			w.Write(rig.KeepHorizon);
			WS(w, rig.TargetKind, s); WS(w, rig.TargetActorId, s); WS(w, rig.TargetKey, s); WS(w, rig.TargetPath, s); WS(w, rig.TargetName, s);
			w.Write(rig.TargetIsLight); WVec3(w, rig.TargetWorldPosition); WVec3(w, rig.TargetOffset);
			w.Write(rig.ManualFocusDistance); w.Write(rig.FocusOffset); w.Write(rig.FocusTransition);
			w.Write(rig.Aperture); w.Write(rig.PositionDamping); w.Write(rig.RotationDamping);
			WVec3(w, rig.FollowLocalOffset); w.Write(rig.FollowOffsetCaptured);
			w.Write(rig.ShakeEnabled); w.Write(rig.ShakePosition); w.Write(rig.ShakeRotation);
			w.Write(rig.ShakeFrequency); w.Write(rig.ShakeRoughness); w.Write(rig.ShakeSeed);
		}

		/// <summary>
		/// Reads an optional camera rig. Before version 14 no mask is stored and all low twelve
		/// channel bits are set. Versions 14 to 36 keep only the stored mask's low twelve bits, and
		/// 37 keeps all sixteen. Shake settings start at 37; older rigs get shake off and the
		/// listed default amounts.
		/// </summary>
		private static DemoCameraRigState ReadCameraRig(BinaryReader r, List<string> s, byte binaryVersion)
		{
			if (!r.ReadBoolean()) return null;
			return new DemoCameraRigState
			{
				KeyedChannels = (DemoCameraRigChannels)(binaryVersion >= 14
					? (r.ReadUInt16() & (binaryVersion >= 37 ? 0xFFFF : 0x0FFF)) : 0x0FFF),
				FocusEnabled = r.ReadBoolean(), LookAtEnabled = r.ReadBoolean(),
				FollowEnabled = r.ReadBoolean(), KeepHorizon = r.ReadBoolean(),
				TargetKind = RS(r, s, binaryVersion), TargetActorId = RS(r, s, binaryVersion),
				TargetKey = RS(r, s, binaryVersion), TargetPath = RS(r, s, binaryVersion), TargetName = RS(r, s, binaryVersion),
				TargetIsLight = r.ReadBoolean(), TargetWorldPosition = RVec3(r), TargetOffset = RVec3(r),
				ManualFocusDistance = r.ReadSingle(), FocusOffset = r.ReadSingle(), FocusTransition = r.ReadSingle(),
				Aperture = r.ReadSingle(), PositionDamping = r.ReadSingle(), RotationDamping = r.ReadSingle(),
				FollowLocalOffset = RVec3(r), FollowOffsetCaptured = r.ReadBoolean(),
				ShakeEnabled = binaryVersion >= 37 && r.ReadBoolean(),
				ShakePosition = binaryVersion >= 37 ? r.ReadSingle() : .015f,
				ShakeRotation = binaryVersion >= 37 ? r.ReadSingle() : .35f,
				ShakeFrequency = binaryVersion >= 37 ? r.ReadSingle() : 1.2f,
				ShakeRoughness = binaryVersion >= 37 ? r.ReadSingle() : .35f,
				ShakeSeed = binaryVersion >= 37 ? r.ReadInt32() : 1
			};
		}

		private static void WriteExport(BinaryWriter w, DemoExportSettings e, Dictionary<string, int> s)
		{
			// A null export is written as default settings, so ReadExport always finds a full
			// block.
			if (e == null) e = new DemoExportSettings();
			w.Write(e.Width); w.Write(e.Height); w.Write(e.FrameRate); WS(w, e.Codec, s);
			w.Write(e.Crf); WS(w, e.Preset, s); WS(w, e.Quality, s); WS(w, e.OutputName, s);
		}
		private static DemoExportSettings ReadExport(BinaryReader r, List<string> s, byte binaryVersion)
		{
			return new DemoExportSettings
			{
				Width = r.ReadInt32(), Height = r.ReadInt32(), FrameRate = r.ReadInt32(),
				Codec = RS(r, s, binaryVersion), Crf = r.ReadInt32(), Preset = RS(r, s, binaryVersion),
				Quality = RS(r, s, binaryVersion), OutputName = RS(r, s, binaryVersion)
			};
		}

		private static void WriteStringList(BinaryWriter w, List<string> list, Dictionary<string, int> s)
		{
			WriteVarInt(w, Count(list));
			if (list == null) return;
			foreach (var item in list) WS(w, item, s);
		}
		private static List<string> ReadStringList(BinaryReader r, List<string> s, byte binaryVersion)
		{
			var count = ReadVarInt(r);
			var list = new List<string>();
			for (int i = 0; i < count; i++) list.Add(RS(r, s, binaryVersion));
			return list;
		}

		/// <summary>
		/// Null collections count as zero, so writers emit an empty count for a missing list.
		/// </summary>
		private static int Count<T>(ICollection<T> list)
		{
			return list == null ? 0 : list.Count;
		}
		private static void WVec3(BinaryWriter w, DemoVector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
		private static DemoVector3 RVec3(BinaryReader r) { return new DemoVector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
		private static void WQuat(BinaryWriter w, DemoQuaternion q) { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }
		private static DemoQuaternion RQuat(BinaryReader r) { return new DemoQuaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

		/// <summary>
		/// Writes a string through the intern table. Strings that skip interning get tag 0 and
		/// their text. The first appearance of an interned string gets tag 1 and its text, and
		/// repeats get their index plus 2. Example: writing "a", "b", "a" emits 1 "a", 1 "b", then
		/// 2.
		/// </summary>
		private static void WS(BinaryWriter w, string value, Dictionary<string, int> map)
		{
			// Null is written as empty, so null strings read back as empty strings.
			if (value == null) value = string.Empty;
			if (!ShouldInternString(value))
			{
				WriteVarInt(w, 0);
				w.Write(value);
				return;
			}
			int existing;
			if (map.TryGetValue(value, out existing))
			{
				WriteVarInt(w, existing + 2);
				return;
			}
			WriteVarInt(w, 1);
			// The new index is the map size before insertion, which matches the position where RS
			// appends the text, keeping the two tables aligned.
			map[value] = map.Count;
			w.Write(value);
		}

		/// <summary>
		/// Decodes a string tag from WS. From version 3, 0 is inline text outside the table, 1 is
		/// inline text appended to the table, and n &gt;= 2 is table entry n - 2. Versions 2 and
		/// earlier used 0 for inline text that always joined the table, and n &gt;= 1 for entry n -
		/// 1. An index past the table makes the list indexer throw.
		/// </summary>
		private static string RS(BinaryReader r, List<string> table, byte binaryVersion)
		{
			int id = ReadVarInt(r);
			if (binaryVersion <= 2)
			{
				if (id == 0)
				{
					var inline = r.ReadString();
					table.Add(inline);
					return inline;
				}
				return table[id - 1];
			}
			if (id == 0) return r.ReadString();
			if (id == 1)
			{
				var value = r.ReadString();
				table.Add(value);
				return value;
			}
			return table[id - 2];
		}

		/// <summary>
		/// Empty strings are interned. Strings over 512 characters, or starting with a brace or
		/// bracket such as JSON text, are written inline and never enter the table.
		/// </summary>
		private static bool ShouldInternString(string value)
		{
			if (string.IsNullOrEmpty(value)) return true;
			if (value.Length > 512) return false;
			var c = value[0];
			return c != '{' && c != '[';
		}

		/// <summary>
		/// Writes a varint in 7-bit groups, low bits first, with the high bit marking continuation.
		/// The cast to uint lets negative values end after five bytes. Example: 300 becomes 0xAC
		/// 0x02.
		/// </summary>
		private static void WriteVarInt(BinaryWriter w, int value)
		{
			uint v = (uint)value;
			while (v >= 128)
			{
				w.Write((byte)(v | 128));
				v >>= 7;
			}
			w.Write((byte)v);
		}

		/// <summary>
		/// Decodes the varint WriteVarInt produces, with no byte limit, and rejects a negative
		/// result. Callers that need a ceiling check the value themselves, as ReadBody does for
		/// pose actors.
		/// </summary>
		private static int ReadVarInt(BinaryReader r)
		{
			int value = 0, shift = 0;
			byte b;
			do
			{
				b = r.ReadByte();
				value |= (b & 127) << shift;
				shift += 7;
			}
			while ((b & 128) != 0);
			if (value < 0) throw new InvalidDataException("Invalid count or index in demo data.");
			return value;
		}
		/// <summary>
		/// Writes an optional drive track. Audio, tuning and paint are stored as JSON strings,
		/// which WS writes inline when they begin with a brace or bracket or exceed 512 characters.
		/// </summary>
		private static void WriteDrive(BinaryWriter w, DemoDriveTrack drive, Dictionary<string, int> strings)
		{
			w.Write(drive != null);
			if (drive == null) return;
			WS(w, drive.SourceKey, strings);
			WS(w, drive.SourcePath, strings);
			WS(w, drive.SourceName, strings);
			w.Write(drive.ActiveTake);
			w.Write(drive.Acceleration);
			w.Write(drive.Brake);
			w.Write(drive.Grip);
			w.Write(drive.SteeringResponse);
			w.Write(drive.CameraDistance);
			WS(w, Newtonsoft.Json.JsonConvert.SerializeObject(drive.Audio), strings);
			WriteVarInt(w, drive.Takes.Count);
			foreach (var take in drive.Takes)
			{
				WS(w, take.Name, strings); w.Write(take.StartTime);
				WriteVarInt(w, take.Frames.Count);
				foreach (var frame in take.Frames) WriteDriveFrame(w, frame);
			}
			w.Write(drive.Parked.HasValue);
			if (drive.Parked.HasValue) WriteDriveFrame(w, drive.Parked.Value);
			WS(w, Newtonsoft.Json.JsonConvert.SerializeObject(drive.Tuning), strings);
			WS(w, Newtonsoft.Json.JsonConvert.SerializeObject(drive.Paint), strings);
		}
		/// <summary>
		/// Writes one vehicle sample: four spin and four suspension values, the scalar fields, a
		/// signed gear byte, a flag byte, then the packed smoke values.
		/// </summary>
		private static void WriteDriveFrame(BinaryWriter w, DemoDriveFrame frame)
		{
			w.Write(frame.Time); WVec3(w, frame.Position); WQuat(w, frame.Rotation);
			for (var i = 0; i < 4; i++) w.Write(frame.Spin.Get(i));
			for (var i = 0; i < 4; i++) w.Write(frame.Suspension.Get(i));
			w.Write(frame.Steering); w.Write(frame.Speed); w.Write(frame.Rpm);
			w.Write(frame.Throttle); w.Write(frame.Slip); w.Write(frame.EngineAge);
			w.Write((sbyte)frame.Gear);
			// Flag bits are 1 ignition, 2 lights, 4 handbrake and 8 braking.
			w.Write((byte)((frame.Ignition ? 1 : 0) | (frame.Lights ? 2 : 0)
				| (frame.Handbrake ? 4 : 0) | (frame.Braking ? 8 : 0)));
			// ReadDriveFrame reads each smoke value as one byte divided by 255, so what is written
			// here must be a single byte. A stored 255 reads back as 1 and 0 as 0.
			for (var i = 0; i < 4; i++) w.Write(DriveSmokeData.Pack(frame.Smoke.Get(i)));
			w.Write(frame.TireSqueal.HasValue);
			if (frame.TireSqueal.HasValue) w.Write(DriveSmokeData.Pack(frame.TireSqueal.Value));
		}
		/// <summary>
		/// Reads one vehicle sample for the given version. Smoke values start at 29 and the
		/// optional tire squeal at 30; samples from older files keep the defaults for these.
		/// </summary>
		private static DemoDriveFrame ReadDriveFrame(BinaryReader r, byte version)
		{
			var frame = new DemoDriveFrame { Time = r.ReadSingle(), Position = RVec3(r), Rotation = RQuat(r) };
			for (var i = 0; i < 4; i++) frame.Spin.Set(i, r.ReadSingle());
			for (var i = 0; i < 4; i++) frame.Suspension.Set(i, r.ReadSingle());
			frame.Steering = r.ReadSingle(); frame.Speed = r.ReadSingle(); frame.Rpm = r.ReadSingle();
			frame.Throttle = r.ReadSingle(); frame.Slip = r.ReadSingle(); frame.EngineAge = r.ReadSingle();
			frame.Gear = r.ReadSByte();
			var flags = r.ReadByte();
			// Unknown flag bits are refused. Only bits 1, 2 and 4 are valid before version 28,
			// which added braking as 8. Example: flags 8 in a version 27 file throws.
			if ((flags & ~(version >= 28 ? 15 : 7)) != 0) throw new System.IO.InvalidDataException("Unknown vehicle sample flags.");
			frame.Ignition = (flags & 1) != 0; frame.Lights = (flags & 2) != 0;
			frame.Handbrake = (flags & 4) != 0; frame.Braking = (flags & 8) != 0;
			if (version >= 29)
				for (var i = 0; i < 4; i++) frame.Smoke.Set(i, r.ReadByte() / 255f);
			if (version >= 30 && r.ReadBoolean()) frame.TireSqueal = r.ReadByte() / 255f;
			return frame;
		}
		/// <summary>
		/// Reads an optional drive track. Each JSON string's length is bounded before parsing, and
		/// JSON parse failures are rethrown as InvalidDataException, the type used for corrupt data
		/// in this file.
		/// </summary>
		private static DemoDriveTrack ReadDrive(BinaryReader r, List<string> strings, byte version)
		{
			if (!r.ReadBoolean()) return null;
			var drive = new DemoDriveTrack { SourceKey = RS(r, strings, version), SourcePath = RS(r, strings, version), SourceName = RS(r, strings, version), ActiveTake = r.ReadInt32(), Acceleration = r.ReadSingle(), Brake = r.ReadSingle(), Grip = r.ReadSingle(), SteeringResponse = r.ReadSingle(), CameraDistance = r.ReadSingle() };
			var audio = RS(r, strings, version);
			if (audio == null || audio.Length > 4096) throw new System.IO.InvalidDataException("Invalid vehicle audio settings.");
			try { drive.Audio = Newtonsoft.Json.JsonConvert.DeserializeObject<DemoRouteAudio>(audio); }
			catch (Newtonsoft.Json.JsonException exception) { throw new System.IO.InvalidDataException("Invalid vehicle audio JSON.", exception); }
			var count = ReadVarInt(r);
			var total = 0;
			// At most 8 takes are allowed. Each take holds 1 to 36001 samples and all takes
			// together at most 72008, checked before each take's list is allocated.
			if (count < 0 || count > 8) throw new System.IO.InvalidDataException("Too many vehicle takes.");
			for (var i = 0; i < count; i++)
			{
				var take = new DemoDriveTake { Name = RS(r, strings, version), StartTime = r.ReadSingle() };
				var frames = ReadVarInt(r);
				if (frames < 1 || frames > 36001 || (total += frames) > 72008) throw new System.IO.InvalidDataException("Too many vehicle samples.");
				take.Frames = new List<DemoDriveFrame>(frames); drive.Takes.Add(take);
				for (var j = 0; j < frames; j++) take.Frames.Add(ReadDriveFrame(r, version));
			}
			// The parked sample exists from version 25. Tuning and paint exist from 26 and are
			// validated after parsing.
			if (version >= 25 && r.ReadBoolean()) drive.Parked = ReadDriveFrame(r, version);
			if (version >= 26)
			{
				var setup = RS(r, strings, version); var paint = RS(r, strings, version);
				if (setup == null || paint == null || setup.Length > 8192 || paint.Length > 2097152)
					throw new System.IO.InvalidDataException("Invalid vehicle setup payload.");
				try
				{
					drive.Tuning = Newtonsoft.Json.JsonConvert.DeserializeObject<DemoDriveTuning>(setup);
					drive.Paint = Newtonsoft.Json.JsonConvert.DeserializeObject<DemoDrivePaint>(paint);
				}
				catch (Newtonsoft.Json.JsonException exception) { throw new System.IO.InvalidDataException("Invalid vehicle setup JSON.", exception); }
				DemoDriveTuning.Validate(drive.Tuning); DemoDrivePaint.Validate(drive.Paint);
			}
			return drive;
		}

		/// <summary>
		/// Writes an edit payload kept apart from the recording. It holds the version byte, the
		/// recording's length, identity fields for ReadProjectEdits to compare, then name,
		/// duration, tracks, export settings and pose actors as JSON. Its own string map keeps its
		/// ids independent of the recording body.
		/// </summary>
		internal static void WriteProjectEdits(BinaryWriter w, SPTVFXDemoProject p, long baseLength)
		{
			w.Write(Magic[4]); w.Write(baseLength);
			var strings = new Dictionary<string, int>();
			WS(w, p.CreatedUtc, strings); WS(w, p.MapId, strings); WS(w, p.PrimaryActorId, strings);
			// The frame count is a fixed four-byte int here, not a varint, matching ReadInt32 in
			// ReadProjectEdits.
			w.Write(p.Frames?.Count ?? 0);
			WS(w, p.ProjectName, strings); w.Write(p.Duration);
			WriteVarInt(w, p.Tracks.Count);
			foreach (var track in p.Tracks) WriteTrack(w, track, strings);
			WriteExport(w, p.Export, strings);
			WS(w, Newtonsoft.Json.JsonConvert.SerializeObject(p.PoseActors), strings);
		}

		/// <summary>
		/// Rebuilds a project from an edit payload on top of recorded. The version byte must be
		/// between 26 and the current magic version, and the stored length must equal baseLength.
		/// Creation time, map, primary actor and world frame count must all match the recording, or
		/// it throws. The result shares the recorded actor list, and tracks are read with the
		/// payload's version.
		/// </summary>
		internal static SPTVFXDemoProject ReadProjectEdits(BinaryReader r, SPTVFXDemoProject recorded, long baseLength)
		{
			var version = r.ReadByte();
			if (version < 26 || version > Magic[4]) throw new System.IO.InvalidDataException("Unsupported edit payload version.");
			if (r.ReadInt64() != baseLength) throw new System.IO.InvalidDataException("Project edits belong to a different recorded file.");
			var strings = new List<string>();
			var created = RS(r, strings, version); var map = RS(r, strings, version); var actor = RS(r, strings, version);
			var frames = r.ReadInt32();
			if (created != recorded.CreatedUtc || map != recorded.MapId || actor != recorded.PrimaryActorId || frames != (recorded.Frames?.Count ?? 0))
				throw new System.IO.InvalidDataException("Project edits do not match this recorded raid.");
			var p = new SPTVFXDemoProject { CreatedUtc = created, MapId = map, PrimaryActorId = actor, Actors = recorded.Actors, ProjectName = RS(r, strings, version), Duration = r.ReadSingle() };
			var count = ReadVarInt(r);
			// The track count is capped at 10000 before any track is read.
			if (count < 0 || count > 10000) throw new System.IO.InvalidDataException("Too many project edit tracks.");
			for (int i = 0; i < count; i++) p.Tracks.Add(ReadTrack(r, strings, version));
			p.Export = ReadExport(r, strings, version);
			var poses = RS(r, strings, version);
			// The pose actor JSON may hold at most 16 Mi characters before it is deserialized.
			if (poses == null || poses.Length > 16 * 1024 * 1024) throw new System.IO.InvalidDataException("Invalid pose actor edits.");
			p.PoseActors = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DemoPoseActor>>(poses);
			return p;
		}

		/// <summary>
		/// Writes a bone list inside a chunk. A new path sequence gets the next layout id and is
		/// written as tag (id + 1) * 2 + 1, its count and its paths. Later lists with the same
		/// paths write only (id + 1) * 2, and values always follow. Example: the first rig gets tag
		/// 3, its repeats tag 2, and a second distinct rig tag 5.
		/// </summary>
		private static void WriteChunkBones(BinaryWriter w, List<DemoBonePose> bones, ChunkWriteStrings s)
		{
			var layout = bones ?? s.EmptyLayout;
			if (s.LayoutIds.TryGetValue(layout, out var layoutId))
				WriteVarInt(w, (layoutId + 1) * 2);
			else
			{
				layoutId = s.LayoutIds.Count;
				s.LayoutIds.Add(layout, layoutId);
				WriteVarInt(w, (layoutId + 1) * 2 + 1);
				WriteVarInt(w, bones?.Count ?? 0);
				if (bones != null) foreach (var b in bones) WS(w, b.Path, s);
			}
			// Values follow in list order, which is the path order the layout stored.
			if (bones != null) foreach (var b in bones) WriteBoneValue(w, b);
		}

		/// <summary>
		/// Reverses WriteChunkBones. An odd tag defines a layout whose id must be the next free
		/// one, and any tag must then name an existing layout, so tags 0 and 1 both fail. Paths are
		/// read with version 31 string rules from the chunk's string table.
		/// </summary>
		private static List<DemoBonePose> ReadChunkBones(BinaryReader r, ChunkReadStrings s)
		{
			// The tag is capped at 2,000,000, and a layout may hold at most 65536 paths.
			var tag = ReadBotCount(r, 2000000);
			var id = (tag >> 1) - 1;
			if ((tag & 1) != 0)
			{
				if (id != s.Layouts.Count) throw new InvalidDataException("Invalid recording rig layout.");
				var count = ReadBotCount(r, 65536);
				var paths = new string[count];
				for (var i = 0; i < count; i++) paths[i] = RS(r, s, 31);
				s.Layouts.Add(paths);
			}
			if (id < 0 || id >= s.Layouts.Count) throw new InvalidDataException("Unknown recording rig layout.");
			var found = s.Layouts[id];
			var list = new List<DemoBonePose>(found.Length);
			foreach (var path in found) list.Add(ReadBoneValue(r, path));
			return list;
		}

		/// <summary>
		/// Encodes current against previous as its length followed by run pairs. Each pair holds a
		/// count of bytes equal to previous, then a count of changed bytes and those bytes. Bytes
		/// past the end of previous count as changed. Example: previous {1,2,3} and current
		/// {1,9,3,4} give 4, then 1,1,{9}, then 1,1,{4}.
		/// </summary>
		internal static void WriteExactDelta(BinaryWriter w, byte[] previous, byte[] current)
		{
			WriteVarInt(w, current.Length);
			var position = 0;
			while (position < current.Length)
			{
				var same = position;
				while (position < current.Length && position < previous.Length && current[position] == previous[position]) position++;
				WriteVarInt(w, position - same);
				var changed = position;
				while (position < current.Length && (position >= previous.Length || current[position] != previous[position])) position++;
				WriteVarInt(w, position - changed);
				w.Write(current, changed, position - changed);
			}
		}

		/// <summary>
		/// Rebuilds a sample from its delta by copying the shared prefix of previous, then applying
		/// runs. Both run lengths are capped by the bytes remaining, and an unchanged run may not
		/// reach past previous. A pair of zero-length runs is refused, so the loop always advances.
		/// </summary>
		internal static byte[] ReadExactDelta(BinaryReader r, byte[] previous)
		{
			var length = ReadBotCount(r, RecordingChunkLimit);
			var result = new byte[length];
			Buffer.BlockCopy(previous, 0, result, 0, Math.Min(length, previous.Length));
			int position = 0;
			while (position < length)
			{
				var same = ReadBotCount(r, length - position);
				if (same > 0 && position + same > previous.Length) throw new InvalidDataException("Delta exceeds its baseline.");
				position += same;
				var changed = ReadBotCount(r, length - position);
				if (same + changed == 0) throw new InvalidDataException("Empty recording delta run.");
				ReadExactly(r, result, position, changed);
				position += changed;
			}
			return result;
		}

		/// <summary>
		/// Default chunk encoder: Optimal Deflate with codec 2, which writes samples through
		/// RecordingFloatCodec instead of byte deltas.
		/// </summary>
		internal static byte[] EncodeRecordingChunk<T>(IList<T> frames, DemoWorldFrame baseline)
		{
			return EncodeRecordingChunkCompression(frames, baseline, System.IO.Compression.CompressionLevel.Optimal, 2);
		}

		/// <summary>
		/// Encodes 1 to 32 frames into one Deflate-compressed chunk. The raw layout is the codec
		/// byte, a world-or-pose flag, the frame count and, for world chunks, an optional baseline.
		/// One record per sample follows: a byte delta against the previous sample for codec 1, or
		/// a length-prefixed sample for codec 2. One string and layout table covers the baseline
		/// and all samples, so decoding must follow the same order.
		/// </summary>
		internal static byte[] EncodeRecordingChunkCompression<T>(IList<T> frames, DemoWorldFrame baseline, System.IO.Compression.CompressionLevel compression, byte codec = 1)
		{
			if (codec != 1 && codec != 2) throw new InvalidDataException("Unsupported recording codec.");
			if (frames.Count < 1 || frames.Count > RecordingChunkFrames) throw new InvalidDataException("Invalid recording chunk count.");
			using (var chunk = new MemoryStream())
			{
				using (var raw = new DemoBinaryWriter(chunk, true))
				{
					var strings = new ChunkWriteStrings();
					raw.Write(codec);
					raw.Write(typeof(T) == typeof(DemoWorldFrame));
					WriteVarInt(raw, frames.Count);
					if (typeof(T) == typeof(DemoWorldFrame))
					{
						raw.Write(baseline != null);
						if (baseline != null) WriteFrame(raw, baseline, strings);
					}
					// The first sample is delta-coded against an empty array, so codec 1 stores it
					// whole as changed bytes.
					var previous = new byte[0];
					using (var sample = new MemoryStream())
					using (var sampleWriter = codec == 1 ? (BinaryWriter)new DemoBinaryWriter(sample, true) : new RecordingFloatCodec.Writer(sample))
						foreach (var frame in frames)
					{
						// Each sample is serialized alone into a reused buffer; BeginSample marks
						// the sample start for the float codec writer.
						sample.SetLength(0); sample.Position = 0;
						(sampleWriter as RecordingFloatCodec.Writer)?.BeginSample();
						if (frame is DemoWorldFrame world) WriteFrame(sampleWriter, world, strings);
						else WriteRecordingPose(sampleWriter, (DemoPoseFrame)(object)frame, strings);
						sampleWriter.Flush();
						var current = sample.ToArray();
						if (current.LongLength > RecordingChunkLimit) throw new InvalidDataException("Recording sample exceeds chunk limit.");
						if (codec == 1) WriteExactDelta(raw, previous, current);
						else { WriteVarInt(raw, current.Length); raw.Write(current); }
						previous = current;
						// The raw chunk size is checked against 64 MiB after each sample.
						if (chunk.Length > 64L * 1024 * 1024) throw new InvalidDataException("Recording chunk exceeds size limit.");
					}
				}
				// Compression covers the whole raw chunk, including the header and baseline.
				using (var compressed = new MemoryStream())
				{
					using (var deflate = new DeflateStream(compressed, compression, true))
					{ chunk.Position = 0; chunk.CopyTo(deflate); }
					return compressed.ToArray();
				}
			}
		}

		/// <summary>
		/// Inflates a chunk with a 64 MiB cap and checks its codec, frame kind and count against
		/// expectedCount. Samples are then decoded in order with shared string and layout tables,
		/// and every sample and the chunk itself must be consumed exactly. Frames are read with
		/// version 31 rules, so a frame field added behind a newer version gate would not be read
		/// from chunks.
		/// </summary>
		internal static List<T> DecodeRecordingChunk<T>(byte[] payload, int expectedCount, bool prepareRuntime = false)
		{
			using (var compressed = new MemoryStream(payload, false))
			using (var deflate = new DeflateStream(compressed, CompressionMode.Decompress))
			using (var chunk = new MemoryStream())
			{
				// Inflating in 64 KiB pieces lets the size cap trip before an oversized payload is
				// fully expanded.
				byte[] buffer = new byte[65536]; int read;
				while ((read = deflate.Read(buffer, 0, buffer.Length)) != 0)
				{
					if (chunk.Length + read > 64L * 1024 * 1024) throw new InvalidDataException("Recording chunk expands beyond its limit.");
					chunk.Write(buffer, 0, read);
				}
				chunk.Position = 0;
				using (var raw = new BinaryReader(chunk))
				{
					var codec = raw.ReadByte();
					if ((codec != 1 && codec != 2) || raw.ReadBoolean() != (typeof(T) == typeof(DemoWorldFrame))) throw new InvalidDataException("Recording chunk type/version mismatch.");
					var count = ReadBotCount(raw, RecordingChunkFrames);
					if (count == 0 || count != expectedCount) throw new InvalidDataException("Recording chunk frame count mismatch.");
					var strings = new ChunkReadStrings(); var baseline = typeof(T) == typeof(DemoWorldFrame) && raw.ReadBoolean() ? ReadFrame(raw, strings, 31) : null;
					// The same codecState list is passed to every sample's reader in the chunk, so
					// state the float codec keeps there carries from one sample to the next.
					var result = new List<T>(count); var previous = new byte[0]; var codecState = new List<uint>();
					for (int i = 0; i < count; i++)
					{
						byte[] current;
						if (codec == 1) current = ReadExactDelta(raw, previous);
						else
						{
							var length = ReadBotCount(raw, RecordingChunkLimit);
							current = new byte[length]; ReadExactly(raw, current, 0, length);
						}
						using (var sample = new MemoryStream(current, false))
						using (var reader = codec == 1 ? (BinaryReader)new BinaryReader(sample) : new RecordingFloatCodec.Reader(sample, codecState))
						{
							result.Add(typeof(T) == typeof(DemoWorldFrame) ? (T)(object)ReadFrame(reader, strings, 31) : (T)(object)ReadRecordingPose(reader, strings));
							// Unread bytes left in a sample mean the reader and writer layouts
							// disagree, so the sample is rejected.
							if (sample.Position != sample.Length) throw new InvalidDataException("Trailing recording sample data.");
						}
						previous = current;
					}
					if (chunk.Position != chunk.Length) throw new InvalidDataException("Trailing recording chunk data.");
					// With prepareRuntime, world chunks with a baseline go through
					// PrepareRecordingWorldChunk, world chunks without one build lookups per
					// frame, and pose frames go through PrepareActorPoseOrder.
					if (prepareRuntime)
					{
						if (typeof(T) == typeof(DemoWorldFrame))
						{
							if (baseline != null) SPTVFXDemoController.PrepareRecordingWorldChunk((IList<DemoWorldFrame>)(object)result, baseline);
							else foreach (var world in result) SPTVFXDemoController.BuildFrameRuntimeLookups(world as DemoWorldFrame);
						}
						else foreach (var pose in result) SPTVFXDemoController.PrepareActorPoseOrder((pose as DemoPoseFrame)?.Actor);
					}
					return result;
				}
			}
		}

		private static void WriteRecordingPose(BinaryWriter w, DemoPoseFrame frame, Dictionary<string, int> strings)
		{
			// A null actor is written as a default DemoActorState, so it reads back as a non-null
			// actor.
			w.Write(frame.Time); WriteActorState(w, frame.Actor ?? new DemoActorState(), strings);
			WVec3(w, frame.CameraPosition); WQuat(w, frame.CameraRotation);
			w.Write(frame.CameraFov); w.Write(frame.CameraNearClipPlane); w.Write(frame.CameraFarClipPlane);
		}

		private static DemoPoseFrame ReadRecordingPose(BinaryReader r, List<string> strings)
		{
			return new DemoPoseFrame { Time = r.ReadSingle(), Actor = ReadActorState(r, strings, 31), CameraPosition = RVec3(r), CameraRotation = RQuat(r), CameraFov = r.ReadSingle(), CameraNearClipPlane = r.ReadSingle(), CameraFarClipPlane = r.ReadSingle() };
		}

		/// <summary>
		/// The envelope holds the frame count, the payload length, the 32-byte SHA-256 of the
		/// payload and the payload itself.
		/// </summary>
		internal static void WriteChunkEnvelope(BinaryWriter w, int count, byte[] payload)
		{
			WriteVarInt(w, count); WriteVarInt(w, payload.Length);
			using (var sha = System.Security.Cryptography.SHA256.Create()) w.Write(sha.ComputeHash(payload));
			w.Write(payload);
		}

		/// <summary>
		/// Reads an envelope, refusing frame counts of zero or above 32 and payloads over 64 MiB,
		/// and verifies the SHA-256 before returning the payload.
		/// </summary>
		internal static byte[] ReadChunkEnvelope(BinaryReader r, out int count)
		{
			count = ReadBotCount(r, RecordingChunkFrames);
			if (count == 0) throw new InvalidDataException("Empty recording chunk.");
			var length = ReadBotCount(r, RecordingChunkLimit);
			var expected = new byte[32]; var payload = new byte[length];
			ReadExactly(r, expected, 0, expected.Length);
			ReadExactly(r, payload, 0, payload.Length);
			using (var sha = System.Security.Cryptography.SHA256.Create())
				if (!expected.SequenceEqual(sha.ComputeHash(payload))) throw new InvalidDataException("Recording chunk checksum mismatch.");
			return payload;
		}

		/// <summary>
		/// BinaryReader.Read may return fewer bytes than requested, so this loops until count bytes
		/// arrive and treats a zero-byte read as truncation.
		/// </summary>
		private static void ReadExactly(BinaryReader r, byte[] bytes, int offset, int count)
		{
			while (count > 0)
			{
				var read = r.Read(bytes, offset, count);
				if (read == 0) throw new EndOfStreamException("Truncated recording chunk.");
				offset += read; count -= read;
			}
		}

		/// <summary>
		/// Writes a frame stream as its total count followed by chunk envelopes. A
		/// RecordingFrameList writes through its own CopyChunksTo. Otherwise frames are batched,
		/// and a chunk closes at 32 frames or once the estimated size reaches 1 MiB. Example: 70
		/// small frames become chunks of 32, 32 and 6.
		/// </summary>
		private static void WriteRecordingStream<T>(BinaryWriter w, IList<T> frames, bool sparse)
		{
			WriteVarInt(w, frames?.Count ?? 0);
			if (frames == null || frames.Count == 0) return;
			if (frames is RecordingFrameList<T> retained) { retained.CopyChunksTo(w); return; }
			var world = new RecordingWorldState();
			var batch = new List<T>(RecordingChunkFrames);
			long batchBytes = 0;
			foreach (var frame in frames)
			{
				batch.Add(frame);
				batchBytes += RecordingFrameSize.Estimate(frame);
				if (batch.Count == RecordingChunkFrames || batchBytes >= 1024 * 1024)
				{
					// For sparse world streams the baseline is a snapshot taken before this batch
					// is observed, so each chunk carries the world state built from earlier chunks
					// only.
					WriteChunkEnvelope(w, batch.Count, EncodeRecordingChunk(batch, sparse ? world.Snapshot() : null));
					if (sparse) foreach (var f in batch) world.Observe(f as DemoWorldFrame);
					batch.Clear(); batchBytes = 0;
				}
			}
			if (batch.Count > 0) WriteChunkEnvelope(w, batch.Count, EncodeRecordingChunk(batch, sparse ? world.Snapshot() : null));
		}

		/// <summary>
		/// Reads chunk envelopes until the total count is reached. The total is capped at
		/// 100,000,000 and must equal expected when one is given. A chunk holding more frames than
		/// remain is refused, and chunks are decoded without runtime preparation.
		/// </summary>
		private static List<T> ReadRecordingStream<T>(BinaryReader r, int expected = -1)
		{
			var count = ReadBotCount(r, 100000000);
			if (expected >= 0 && count != expected) throw new InvalidDataException("Recording stream count mismatch.");
			var frames = new List<T>();
			while (frames.Count < count)
			{
				var payload = ReadChunkEnvelope(r, out var number);
				if (number > count - frames.Count) throw new InvalidDataException("Recording chunk exceeds stream count.");
				frames.AddRange(DecodeRecordingChunk<T>(payload, number));
			}
			return frames;
		}

	}
}
