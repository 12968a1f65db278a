/*
 * Checks and evaluates a timeline of animation clip placements. Validate enforces per-clip limits
 * and a layout in which, after sorting with Ordered, each clip starts and ends later than the one
 * before and at most two clips overlap at any time. At, Blend and SourceTime rely on that layout
 * to pick the active clip, weight the crossfade across an overlap and map timeline time to source
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QUADENIA.MELVERIO
{
    internal static class ImportedAnimationSequenceData
    {
        internal const float MinimumDuration = 1f / 120f;

        /// <summary>
        /// A null list passes. The first failing rule throws InvalidDataException.
        /// </summary>
        internal static void Validate(List<ImportedAnimationPlacement> clips)
        {
            if (clips == null)
            {
                return;
            }

            if (clips.Count > 128)
            {
                throw new InvalidDataException("A model can have at most 128 animation clips.");
            }

            var ids = new HashSet<string>();
            var correctionKeys = 0;

            foreach (var clip in clips)
            {
                // A null Id fails the length check before All runs. Ids are 32 hex digits in
                // either case and must be unique. Duration must be at least MinimumDuration,
                // SourceOut must exceed SourceIn, and Speed may be zero. End is range-checked here
                // but not compared with Start + Duration.
                if (clip == null
                    || clip.Id?.Length != 32
                    || !clip.Id.All(Uri.IsHexDigit)
                    || !ids.Add(clip.Id)
                    || clip.ClipIndex < 0
                    || clip.ClipIndex >= 64
                    || !Range(clip.Start, -86400f, 86400f)
                    || !Range(clip.Duration, MinimumDuration, 86400f)
                    || !Range(clip.End, -86400f, 86400f)
                    || !Range(clip.SourceIn, 0f, 86400f)
                    || !Range(clip.SourceOut, 0f, 86400f)
                    || clip.SourceOut <= clip.SourceIn
                    || !Range(clip.Offset, -86400f, 86400f)
                    || !Range(clip.Speed, -16f, 16f))
                {
                    throw new InvalidDataException("Invalid model animation clip timing.");
                }

                ImportedAnimationEdits.Validate(clip.Edits);
                if (clip.Edits != null && clip.Edits.SourceClip != clip.ClipIndex)
                {
                    throw new InvalidDataException("Animation edits belong to another source clip.");
                }

                // The key count accumulates across all clips, not per clip.
                correctionKeys += clip.Edits?.Clip.Channels.Sum(c => c.Keys.Count) ?? 0;
                if (correctionKeys > 200000)
                {
                    throw new InvalidDataException("Too many correction keys in this model sequence.");
                }
            }

            var ordered = Ordered(clips);
            // For clips spanning [0,4], [3,7] and [6,9], the third may start at 6 because the
            // first ends at 4; a start of 3.5 would make three clips overlap and throw.
            for (var i = 1; i < ordered.Length; i++)
            {
                if (ordered[i].Start <= ordered[i - 1].Start || ordered[i].End <= ordered[i - 1].End)
                {
                    throw new InvalidDataException("Clips can overlap for a transition, but cannot completely cover one another.");
                }

                if (i > 1 && ordered[i].Start < ordered[i - 2].End - 0.00001f)
                {
                    throw new InvalidDataException("Only two clips can overlap. Shorten the transition first.");
                }
            }
        }

        private static bool Range(float value, float min, float max)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
        }

        internal static ImportedAnimationPlacement[] Ordered(List<ImportedAnimationPlacement> clips)
        {
            // Ties on Start are broken by ordinal Id, so the order is deterministic.
            return clips.OrderBy(c => c.Start).ThenBy(c => c.Id, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Returns the last index whose Start ≤ time. It returns 0 for an empty array or a time
        /// before the second clip's start. Starts [0,2,5] at time 3 give 1.
        /// </summary>
        internal static int At(ImportedAnimationPlacement[] clips, float time)
        {
            var result = 0;
            for (var i = 1; i < clips.Length && clips[i].Start <= time; i++)
            {
                result = i;
            }

            return result;
        }

        /// <summary>
        /// Weight of the next clip: 1 without overlap, otherwise a smoothstep of progress through
        /// the overlap. For previous End 4 and next Start 3, time 3.25 gives a linear value of 0.25
        /// and a result of 0.15625.
        /// </summary>
        internal static float Blend(ImportedAnimationPlacement previous, ImportedAnimationPlacement next, float time)
        {
            var overlap = previous.End - next.Start;
            if (overlap <= 0f)
            {
                return 1f;
            }

            var linear = Math.Max(0f, Math.Min(1f, (time - next.Start) / overlap));
            return linear * linear * (3f - 2f * linear);
        }

        internal static float SourceTime(ImportedAnimationPlacement clip, float time, out double cycles)
        {
            var local = Math.Max(0d, Math.Min(clip.Duration, (double)time - clip.Start));
            var range = clip.SourceOut - (double)clip.SourceIn;
            // Negative speed starts from the end of the source range.
            var source = (clip.Speed < 0f ? range : 0d) + clip.Offset + local * clip.Speed;
            cycles = 0d;
            if (!clip.Loop)
            {
                return (float)(clip.SourceIn + Math.Max(0d, Math.Min(range, source)));
            }

            var wrapped = source % range;
            if (wrapped < 0d)
            {
                wrapped += range;
            }

            // An exact wrap at either end of the clip yields range instead of 0. With SourceIn 1,
            // SourceOut 3, speed 1 and Duration 4, time 4 returns 3 with cycles 1.
            if (wrapped == 0d && source > 0d && (local == clip.Duration || local == 0d))
            {
                wrapped = range;
            }

            cycles = Math.Round((source - wrapped) / range);
            return (float)(clip.SourceIn + wrapped);
        }

        internal static void TrimStart(ImportedAnimationPlacement clip, float start)
        {
            // Advancing Offset by delta * Speed keeps later timeline times mapped to the same
            // source times.
            var delta = start - clip.Start;
            clip.Start = start;
            clip.Duration -= delta;
            clip.Offset += delta * clip.Speed;
        }

        internal static void ValidateModel(ImportedModelPlayback playback, string model)
        {
            // A null playback passes; any top-level or per-clip edit naming another model throws.
            if ((playback?.Edits != null && playback.Edits.Model != model)
                || (playback?.Sequence?.Any(c => c.Edits != null && c.Edits.Model != model) ?? false))
            {
                throw new InvalidDataException("Animation edits belong to another model.");
            }
        }
    }
}
