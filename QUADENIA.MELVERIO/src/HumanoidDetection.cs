/*
 * Finds which bones of a rest-pose skeleton play the humanoid roles (hips, spine, head, and left
 * and right arm and leg joints) and stores the outcome in a Result. All inputs are parallel arrays
 * indexed by bone, with each parent listed before its children. Detect first tries the name-based
 * mapping from HumanoidRetargeter and keeps it if ValidMap accepts the hierarchy. Otherwise it
 * searches the active skeleton for a hip and a chest node, pairs their branches into legs, arms
 * and head, splits each limb with Limb, and scores every candidate. The best candidate is flagged
 * for review when the sides are ambiguous or a close rival exists; ApplySwap and SaveMapping let a
 * reviewer flip the sides or approve the mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class HumanoidDetection
    {
        /// <summary>
        /// Outcome of one detection: the skeleton arrays it was run on, the role-to-bone map, a
        /// human-readable reason, and the review state that gates Ready.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>
            /// Bone names; Parents and Positions are parallel to this array and indexed the same
            /// way.
            /// </summary>
            internal string[] Names;
            /// <summary>
            /// Parent index of each bone, or -1 for a root; Detect only accepts parents with a
            /// lower index than their child.
            /// </summary>
            internal int[] Parents;
            internal Vector3[] Positions;
            /// <summary>
            /// World rest rotations, parallel to Positions; set where the rest pose is known.
            /// </summary>
            internal Quaternion[] Rotations;
            /// <summary>
            /// Role id (such as "hips" or "lpalm") to bone index; left empty when Detect stops
            /// early.
            /// </summary>
            internal Dictionary<string, int> Map = new Dictionary<string, int>();
            internal string Reason;
            internal string Fingerprint;
            /// <summary>
            /// True only when the map came from the structural search rather than from bone names
            /// alone.
            /// </summary>
            internal bool Structural;
            internal bool Review;
            internal bool Approved;
            /// <summary>
            /// 1 when the bone names alone already form a valid mapping, otherwise the best
            /// candidate's score clamped to 0..1, and 0 when nothing was found.
            /// </summary>
            internal float Score;
            internal bool Complete { get { return ValidMap(Map, Parents, Positions); } }
            /// <summary>
            /// A complete map that needs review becomes usable only once Approved is set, which
            /// SaveMapping does.
            /// </summary>
            internal bool Ready { get { return Complete && (!Review || Approved); } }
            /// <summary>
            /// Exchanges the bones of every "l"/"r" role pair, so "lthigh" takes the bone of
            /// "rthigh" and the other way round; a side role whose partner is absent keeps its
            /// bone.
            /// </summary>
            internal void SwapSides()
            {
                // The keys are copied into an array first because the loop reassigns dictionary
                // values while it walks them.
                foreach (string key in Map.Keys.Where(k => k.StartsWith("l") && Map.ContainsKey("r" + k.Substring(1))).ToArray())
                {
                    string other = "r" + key.Substring(1);
                    int i = Map[key];
                    Map[key] = Map[other];
                    Map[other] = i;
                }
                // A swapped map is a new guess, so any earlier approval is cleared and Ready stays
                // false until it is approved again.
                Approved = false;
                Review = true;
            }
        }

        /// <summary>
        /// Suffix to display name: capitalised entries are centre roles used as they stand, and
        /// lower-case entries are side roles that RoleName prefixes with Left or Right.
        /// </summary>
        private static readonly Dictionary<string, string> RoleNames = new Dictionary<string, string>
        {
            { "hips", "Hips" }, { "spine", "Spine" }, { "spinemid", "Mid spine" }, { "chest", "Chest" }, { "neck", "Neck" }, { "head", "Head" },
            { "shoulder", "shoulder" }, { "upperarm", "upper arm" }, { "forearm", "forearm" }, { "palm", "hand" },
            { "thigh", "thigh" }, { "calf", "calf" }, { "foot", "foot" }, { "toe", "toe" }
        };

        /// <summary>
        /// Display name of a role id, e.g. "lupperarm" gives "Left upper arm". Unknown ids are
        /// shown as they are.
        /// </summary>
        internal static string RoleName(string role)
        {
            if (string.IsNullOrEmpty(role)) return "";
            // Only centre names such as "Hips" return here; a bare side suffix like "shoulder"
            // falls through and is returned unchanged.
            if (RoleNames.TryGetValue(role, out string name) && char.IsUpper(name[0])) return name;
            if ((role[0] == 'l' || role[0] == 'r') && RoleNames.TryGetValue(role.Substring(1), out name))
                return (role[0] == 'l' ? "Left " : "Right ") + name;
            return role;
        }

        /// <summary>
        /// The role a bone name suggests on its own (the same name rules as detection), or null.
        /// </summary>
        internal static string Slot(string boneName)
        {
            // Runs the name mapper on a one-bone list and takes its first role key, or null when
            // no role matched.
            return HumanoidRetargeter.Map(new[] { boneName }).Keys.FirstOrDefault();
        }

        /// <summary>
        /// A copy of the result with left and right swapped; the original stays as it was.
        /// </summary>
        internal static Result ApplySwap(Result result)
        {
            // The skeleton arrays are shared with the original; only Map gets a new dictionary, so
            // the swap below leaves the original's map untouched.
            var copy = new Result
            {
                Names = result.Names, Parents = result.Parents, Positions = result.Positions, Rotations = result.Rotations,
                Map = new Dictionary<string, int>(result.Map), Reason = result.Reason, Fingerprint = result.Fingerprint,
                Structural = result.Structural, Review = result.Review, Approved = result.Approved, Score = result.Score
            };
            // The copy therefore always comes back with Review set and Approved cleared.
            copy.SwapSides();
            return copy;
        }

        /// <summary>
        /// Saves a mapping the user has accepted in the review window, which approves it.
        /// </summary>
        internal static bool SaveMapping(Result result)
        {
            // Approval is set before saving, so the result counts as Ready even if the save
            // returns false.
            result.Approved = true;
            return HumanoidRetargeter.SaveMapping(result);
        }

        /// <summary>
        /// True when ancestor lies on the parent chain of node, counting node itself, so
        /// Descends(2, 0) with parents [-1, 0, 1] walks 2, 1, 0 and succeeds. The guard stops the
        /// walk after parents.Length steps, so a looping chain ends in false.
        /// </summary>
        internal static bool Descends(int node, int ancestor, int[] parents)
        {
            for (int guard = 0; node >= 0 && guard < parents.Length; guard++, node = parents[node]) if (node == ancestor) return true;
            return false;
        }

        /// <summary>
        /// Accepts a map only if HumanoidRetargeter.Complete accepts it, every index is in range,
        /// and no two roles share a bone. Each chain of roles must then run down the hierarchy with
        /// each joint at a distinct position: hips, spine and head; hips, thigh, calf and foot on
        /// each side; and upper arm, forearm and palm, with the upper arm below the spine.
        /// </summary>
        internal static bool ValidMap(Dictionary<string, int> map, int[] parents, Vector3[] positions)
        {
            if (!HumanoidRetargeter.Complete(map) || map.Values.Any(i => i < 0 || i >= parents.Length) || map.Values.Distinct().Count() != map.Count) return false;
            Func<string[], bool> chain = ids => Enumerable.Range(1, ids.Length - 1).All(i => Descends(map[ids[i]], map[ids[i - 1]], parents) && Vector3.Distance(positions[map[ids[i]]], positions[map[ids[i - 1]]]) > 0.000001f);
            Func<string, bool> limb = s => chain(new[] { "hips", s + "thigh", s + "calf", s + "foot" }) && chain(new[] { s + "upperarm", s + "forearm", s + "palm" }) && Descends(map[s + "upperarm"], map["spine"], parents);
            return chain(new[] { "hips", "spine", "head" }) && new[] { "l", "r" }.All(limb);
        }

        /// <summary>
        /// One structural hypothesis from Detect's search, kept so that all hypotheses can be
        /// ranked afterwards.
        /// </summary>
        private sealed class Candidate
        {
            internal Dictionary<string, int> Map;
            internal float Score;
            internal bool Review;
            internal string Reason;
        }

        /// <summary>
        /// Returns the default failure reason with an empty map for malformed input, the name-based
        /// map when it is valid, and otherwise the best structural candidate; hints are used as a
        /// fallback map when the search finds nothing.
        /// </summary>
        internal static Result Detect(string[] names, int[] parents, Vector3[] positions, bool[] active)
        {
            var result = new Result { Names = names, Parents = parents, Positions = positions, Reason = "No complete humanoid body structure found." };
            int count = names.Length;
            if (count < 15 || parents.Length != count || positions.Length != count || active.Length != count) return result;
            // Parent-first order lets the reverse loops below handle every child before its
            // parent.
            if (Enumerable.Range(0, count).Any(i => parents[i] < -1 || parents[i] >= i || !ActorAnimationData.Finite(positions[i].x) || !ActorAnimationData.Finite(positions[i].y) || !ActorAnimationData.Finite(positions[i].z))) { result.Reason = "The rest hierarchy is invalid or not in parent-first order."; return result; }

            var hints = HumanoidRetargeter.Map(names);
            if (ValidMap(hints, parents, positions)) { result.Map = hints; result.Score = 1f; result.Reason = "Bone names and hierarchy agree."; return result; }

            // The caller's array is cloned before it is changed. Walking from the last bone to the
            // first marks each ancestor of an active bone as active: with chain 0, 1, 2 and only
            // bone 2 active, bone 2 marks 1, then 1 marks 0.
            active = (bool[])active.Clone();
            for (int i = count - 1; i >= 0; i--) if (active[i] && parents[i] >= 0) active[parents[i]] = true;
            var children = Enumerable.Range(0, count).Select(i => new List<int>()).ToArray();
            for (int i = 0; i < count; i++) if (active[i] && parents[i] >= 0) children[parents[i]].Add(i);
            // For each bone, lengths holds the distance down its longest active chain and downward
            // holds that chain, starting with the bone itself. A child wins only on a strictly
            // greater length, so the first-listed child wins ties and a chain of zero-length
            // children is never followed.
            int[][] downward = new int[count][];
            var lengths = new float[count];
            for (int i = count - 1; i >= 0; i--)
            {
                int longestChild = -1; float longestLength = 0f;
                foreach (int child in children[i])
                {
                    float length = lengths[child] + Vector3.Distance(positions[child], positions[i]);
                    if (length > longestLength) { longestLength = length; longestChild = child; }
                }
                lengths[i] = longestLength;
                downward[i] = longestChild < 0 ? new[] { i } : new[] { i }.Concat(downward[longestChild]).ToArray();
            }

            var active2 = Enumerable.Range(0, count).Where(i => active[i]).ToArray();
            if (active2.Length < 15) return result;
            Vector3 min = positions[active2[0]], max = min;
            foreach (int i in active2) { min = Vector3.Min(min, positions[i]); max = Vector3.Max(max, positions[i]); }
            // The diagonal of the active bones' bounding box; every threshold below is a fraction
            // of it or of the limb lengths, so detection does not depend on the rig's units.
            float extent = (max - min).magnitude;
            if (extent < 0.00001f) return result;

            // Lists the children of a node that reach more than 8% of the extent beyond it,
            // longest first and at most six. When exactly two remain, a short branching child
            // closer than 20% of the extent is replaced by its own children, up to four times, so
            // that legs hanging from an intermediate pelvis bone count as branches of the hip.
            Func<int, int[]> branches = node =>
            {
                Func<int, bool> significant = branch => lengths[branch] + Vector3.Distance(positions[branch], positions[node]) > extent * 0.08f;
                var list = children[node].Where(significant).ToList();
                for (int step = 0; step < 4 && list.Count == 2; step++)
                {
                    int split = list.FindIndex(branch => children[branch].Count >= 2 && Vector3.Distance(positions[branch], positions[node]) < extent * 0.2f);
                    if (split < 0) break;
                    int through = list[split];
                    list.RemoveAt(split);
                    list.AddRange(children[through]);
                }
                // Filtering again is needed because the children added by the look-through have
                // not been checked, and their reach is measured from the original node.
                return list.Where(significant).OrderByDescending(branch => lengths[branch]).Take(6).ToArray();
            };

            var attempts = new List<Candidate>();
            // A body needs a hip with at least three significant branches (torso and two legs);
            // the same list later supplies the chest candidates (head and two arms).
            int[] hips = active2.Where(i => branches(i).Length >= 3).ToArray();
            if (hips.Length > 64) { result.Map = hints; result.Reason = "Too many competing body branches for confident automatic detection. Review the rig mapping."; return result; }
            // Declared outside the loop so MirrorError can use it; each candidate assigns it
            // before MirrorError is called.
            Vector3 axis;
            foreach (int hip in hips)
            {
                // Reflects the second joint across the plane through the hip whose normal is axis,
                // and measures how far the first joint is from that mirror image relative to
                // length. For example, with axis (1,0,0), the hip at the origin and the second
                // joint at (0.3,1,0), the mirror image is (-0.3,1,0), so a first joint there gives
                // an error of 0.
                float MirrorError(int first, int second, float length)
                {
                    Vector3 mirrored = positions[second] - 2f * Vector3.Dot(positions[second] - positions[hip], axis) * axis;
                    return Vector3.Distance(positions[first], mirrored) / length;
                }

                int[] hipBranches = branches(hip);
                foreach (int torso in hipBranches)
                foreach (int chest in hips.Where(branch => branch != hip && Descends(branch, torso, parents)))
                {
                    int[] chestBranches = branches(chest);
                    foreach (int headBranch in chestBranches)
                    {
                        // The head is the tip of the longest path in the head branch. Compact
                        // drops end points lying almost on top of the previous joint, and a
                        // name-hinted head inside this branch takes priority.
                        int head = Compact(downward[headBranch], positions, extent * 0.006f).Last();
                        if (hints.TryGetValue("head", out int named) && Descends(named, headBranch, parents)) head = named;
                        Vector3 up = (positions[head] - positions[hip]).normalized;
                        float trunk = Vector3.Distance(positions[head], positions[hip]);
                        // The trunk must span at least 17% of the extent, and the head must rise
                        // above the chest by at least 12% of the trunk along the hip-to-head
                        // direction.
                        if (trunk < extent * 0.17f || Vector3.Dot(positions[head] - positions[chest], up) < trunk * 0.12f) continue;
                        int[] legRoots = hipBranches.Where(branch => branch != torso).ToArray();
                        int[] armRoots = chestBranches.Where(branch => branch != headBranch).ToArray();
                        // Every unordered pair of leg roots and every unordered pair of arm roots
                        // is tried as one candidate.
                        for (int a = 0; a < legRoots.Length; a++) for (int b = a + 1; b < legRoots.Length; b++)
                        for (int c = 0; c < armRoots.Length; c++) for (int d = c + 1; d < armRoots.Length; d++)
                        {
                            var legs = new[] { Limb(downward[legRoots[a]], positions, up, false, children, extent), Limb(downward[legRoots[b]], positions, up, false, children, extent) };
                            var arms = new[] { Limb(downward[armRoots[c]], positions, up, true, children, extent), Limb(downward[armRoots[d]], positions, up, true, children, extent) };
                            if (legs.Any(l => l == null) || arms.Any(l => l == null)) continue;
                            float firstLeg = Distance(legs[0], positions), secondLeg = Distance(legs[1], positions), firstArm = Distance(arms[0], positions), secondArm = Distance(arms[1], positions);
                            float legLength = (firstLeg + secondLeg) * .5f, armLength = (firstArm + secondArm) * .5f;
                            // Proportion checks: legs at least 26% of the extent, trunk between
                            // 0.45 and 1.5 leg lengths, arms between 0.35 and 1.25 leg lengths,
                            // and each limb pair similar in length.
                            if (legLength < extent * 0.26f || trunk / legLength < 0.45f || trunk / legLength > 1.5f || armLength / legLength < 0.35f || armLength / legLength > 1.25f || Ratio(firstLeg, secondLeg) < 0.65f || Ratio(firstArm, secondArm) < 0.6f) continue;
                            // Each leg must point mostly downward; the thigh-to-foot direction
                            // needs a cosine of at most -0.65 with up.
                            if (legs.Any(l => Vector3.Dot((positions[l[2]] - positions[l[0]]).normalized, up) > -0.65f)) continue;
                            Vector3 shoulderSpan = positions[arms[1][0]] - positions[arms[0][0]];
                            Vector3 hipSpan = positions[legs[1][0]] - positions[legs[0][0]];
                            // The shoulders need real width, must lie across the up direction, and
                            // must run roughly parallel to the line between the hips.
                            if (shoulderSpan.magnitude < legLength * 0.15f || hipSpan.magnitude < legLength * 0.04f || Mathf.Abs(Vector3.Dot(shoulderSpan.normalized, up)) > 0.35f || Mathf.Abs(Vector3.Dot(shoulderSpan.normalized, hipSpan.normalized)) < 0.7f) continue;
                            // Upper arms must sit at least a quarter of the trunk above the hip
                            // and no higher than the head.
                            if (arms.Any(l => Vector3.Dot(positions[l[0]] - positions[hip], up) < trunk * 0.25f || Vector3.Dot(positions[l[0]] - positions[head], up) > 0f)) continue;
                            // In both branches below, axis ends up pointing toward the body's
                            // right. A hinted upper arm within 15% of the arm length of a detected
                            // one sets that direction, and the sign is flipped when the hint is a
                            // left arm.
                            axis = shoulderSpan.normalized;
                            bool exactSideAxis = false;
                            foreach (string side in new[] { "l", "r" }) if (hints.TryGetValue(side + "upperarm", out int hintedUpper))
                            {
                                int nearest = Vector3.Distance(positions[hintedUpper], positions[arms[0][0]]) < Vector3.Distance(positions[hintedUpper], positions[arms[1][0]]) ? 0 : 1;
                                if (Vector3.Distance(positions[hintedUpper], positions[arms[nearest][0]]) > armLength * 0.15f) continue;
                                Vector3 across = positions[arms[nearest][0]] - positions[arms[1 - nearest][0]]; axis = across.normalized * (side == "r" ? 1f : -1f); exactSideAxis = true; break;
                            }
                            // Without a usable hint, the feet-to-toes directions flattened onto
                            // the ground plane give a forward direction, and Vector3.Cross(up,
                            // forward) points right; the shoulder axis takes that sign when the
                            // two agree closely.
                            if (!exactSideAxis && legs.All(l => l[3] >= 0))
                            {
                                Vector3 leftAcross = positions[legs[0][3]] - positions[legs[0][2]];
                                Vector3 rightAcross = positions[legs[1][3]] - positions[legs[1][2]];
                                leftAcross -= up * Vector3.Dot(leftAcross, up);
                                rightAcross -= up * Vector3.Dot(rightAcross, up);
                                if (leftAcross.magnitude > legLength * 0.025f && rightAcross.magnitude > legLength * 0.025f && Vector3.Dot(leftAcross.normalized, rightAcross.normalized) > 0.7f)
                                {
                                    Vector3 sideAxis = Vector3.Cross(up, (leftAcross + rightAcross).normalized);
                                    if (Mathf.Abs(Vector3.Dot(sideAxis, axis)) > 0.7f)
                                    {
                                        if (Vector3.Dot(axis, sideAxis) < 0f) axis = -axis;
                                        exactSideAxis = true;
                                    }
                                }
                            }
                            // The arm and the leg lying further toward negative axis are taken as
                            // the left ones.
                            int armIndex = Vector3.Dot(positions[arms[0][0]] - positions[arms[1][0]], axis) < 0f ? 0 : 1;
                            int legIndex = Vector3.Dot(positions[legs[0][0]] - positions[legs[1][0]], axis) < 0f ? 0 : 1;
                            var proposed = new Dictionary<string, int> { { "hips", hip }, { "head", head } };
                            // Collects the bones from just above the hip up to the chest. With
                            // four such bones s1, s2, s3 and chest, spine becomes s1, spinemid
                            // becomes roots[2], which is s3, and chest stays chest.
                            var roots = new List<int>(); int jointNode = chest; while (jointNode != hip && jointNode >= 0) { roots.Add(jointNode); jointNode = parents[jointNode]; } roots.Reverse();
                            if (roots.Count == 0) continue;
                            proposed["spine"] = roots[0]; if (roots.Count > 1) proposed["chest"] = chest; if (roots.Count > 2) proposed["spinemid"] = roots[roots.Count / 2];
                            foreach (string side in new[] { "l", "r" })
                            {
                                var arm = arms[side == "l" ? armIndex : 1 - armIndex]; var leg = legs[side == "l" ? legIndex : 1 - legIndex];
                                // Limb returns upper, middle and end joints, plus an extra joint
                                // or -1, which becomes the shoulder for arms and the toe for legs.
                                proposed[side + "upperarm"] = arm[0]; proposed[side + "forearm"] = arm[1]; proposed[side + "palm"] = arm[2]; if (arm[3] >= 0) proposed[side + "shoulder"] = arm[3];
                                proposed[side + "thigh"] = leg[0]; proposed[side + "calf"] = leg[1]; proposed[side + "foot"] = leg[2]; if (leg[3] >= 0) proposed[side + "toe"] = leg[3];
                            }
                            if (headBranch != head && !proposed.ContainsValue(headBranch)) proposed["neck"] = headBranch;
                            if (!ValidMap(proposed, parents, positions)) continue;
                            // Measures how far the midpoint between the shoulders lies off the
                            // hip-to-head line, relative to leg length; anything over 0.2 is
                            // rejected and the rest lowers the score.
                            Vector3 torsoAcross = Vector3.Cross((positions[arms[0][0]] + positions[arms[1][0]]) * .5f - positions[hip], up);
                            float planarity = torsoAcross.magnitude / legLength;
                            if (planarity > 0.2f) continue;
                            // A perfectly matched candidate scores 1.0 before the penalties;
                            // mirror asymmetry costs 0.3 per unit, and each role that agrees with
                            // the name hints adds 0.02.
                            float score = 0.6f + 0.2f * Ratio(firstLeg, secondLeg) + 0.2f * Ratio(firstArm, secondArm) - planarity;
                            float symmetry = Mathf.Max(MirrorError(arms[0][2], arms[1][2], armLength), MirrorError(legs[0][2], legs[1][2], legLength));
                            score -= symmetry * 0.3f;
                            score += 0.02f * proposed.Count(p => hints.TryGetValue(p.Key, out int hinted) && hinted == p.Value);
                            attempts.Add(new Candidate { Map = proposed, Score = score, Review = !exactSideAxis || symmetry > 0.22f, Reason = !exactSideAxis ? "Body structure found; left/right orientation needs review because facing direction is ambiguous." : symmetry > 0.22f ? "The limb chains are asymmetric or incomplete. Review the detected joints." : "Body hierarchy, paired limbs and facing direction agree." });
                        }
                    }
                }
            }
            if (attempts.Count == 0) { result.Map = hints; return result; }
            var ordered = attempts.OrderByDescending(c => c.Score).ToArray();
            var best = ordered[0];
            // The runner-up is the best other candidate that moves some core role by more than
            // 3.5% of the extent; differences only in chest, neck, mid spine, shoulders or toes do
            // not count as a competing mapping.
            var runnerUp = ordered.Skip(1).FirstOrDefault(c => c.Map.Any(p => p.Key != "chest" && p.Key != "neck" && p.Key != "spinemid" &&
                !p.Key.EndsWith("shoulder") && !p.Key.EndsWith("toe") && best.Map.TryGetValue(p.Key, out int other) &&
                Vector3.Distance(positions[other], positions[p.Value]) > extent * 0.035f));
            result.Map = best.Map; result.Structural = true; result.Score = Mathf.Clamp01(best.Score);
            // Review is required when the best candidate asked for it, when it scores below 0.8,
            // or when a genuinely different mapping scores within 0.04 of it.
            result.Review = best.Review || best.Score < 0.8f || (runnerUp != null && best.Score - runnerUp.Score < 0.04f);
            result.Reason = best.Reason;
            if (result.Review && !best.Review) result.Reason = "More than one body mapping is plausible. Review the detected joints before exporting.";
            // Adds side-prefixed hinted roles whose bone lies under that side's palm, as long as
            // neither the role nor the bone is already mapped.
            foreach (var m in hints.Where(p => !result.Map.ContainsKey(p.Key) && !result.Map.ContainsValue(p.Value)))
                if ((m.Key.StartsWith("l") || m.Key.StartsWith("r")) && result.Map.TryGetValue(m.Key.Substring(0, 1) + "palm", out int palm) && Descends(m.Value, palm, parents)) result.Map[m.Key] = m.Value;
            return result;
        }

        /// <summary>
        /// Returns the shorter length over the longer one, from 0 to 1, so 0.9 and 1.0 give 0.9.
        /// </summary>
        private static float Ratio(float a, float b) { return Mathf.Min(a, b) / Mathf.Max(a, b); }
        /// <summary>
        /// The length of a limb measured through its three main joints: upper to middle, then
        /// middle to end.
        /// </summary>
        private static float Distance(int[] limb, Vector3[] p) { return Vector3.Distance(p[limb[0]], p[limb[1]]) + Vector3.Distance(p[limb[1]], p[limb[2]]); }

        /// <summary>
        /// Keeps the first node of the path and drops each later node that lies within epsilon of
        /// the last node kept, so joints at coincident positions collapse into one.
        /// </summary>
        private static int[] Compact(int[] path, Vector3[] p, float epsilon)
        {
            var kept = new List<int>();
            foreach (int node in path) if (kept.Count == 0 || Vector3.Distance(p[kept.Last()], p[node]) > epsilon) kept.Add(node);
            return kept.ToArray();
        }

        /// <summary>
        /// Turns a downward path into upper, middle and end joints plus an extra joint (or -1),
        /// returning null when the path is too short or badly proportioned. For an arm with arc [0,
        /// 0.1, 0.4, 0.7], the first segment is under a quarter of the length, so joint 0 becomes
        /// the shoulder and start is 1. Joint 2 is then the middle, with split (0.4-0.1)/0.6 = 0.5.
        /// </summary>
        private static int[] Limb(int[] path, Vector3[] p, Vector3 up, bool arm, List<int>[] children, float extent)
        {
            if (arm)
            {
                // For arms, the path is cut at the first bone with three or more active children,
                // so the hand where the fingers branch becomes the end joint.
                int palm = Array.FindIndex(path, node => children[node].Count >= 3);
                if (palm >= 2) path = path.Take(palm + 1).ToArray();
            }
            int[] joints = Compact(path, p, extent * 0.006f);
            if (joints.Length < 3) return null;
            var arc = new float[joints.Length];
            for (int i = 1; i < joints.Length; i++) arc[i] = arc[i - 1] + Vector3.Distance(p[joints[i - 1]], p[joints[i]]);
            int start = 0, end = joints.Length - 1, extra = -1;
            if (arm && joints.Length >= 4 && arc[1] < arc.Last() * 0.25f) { extra = joints[0]; start = 1; }
            if (!arm)
            {
                // The foot is the first joint past 60% of the leg's length with less than 35% left
                // after it, and with the next segment nearly level with the ground; that next
                // joint becomes the toe.
                for (int i = 2; i < joints.Length - 1; i++)
                {
                    if (arc[i] > 0.6f * arc.Last() && arc.Last() - arc[i] < 0.35f * arc.Last() && Mathf.Abs(Vector3.Dot((p[joints[i + 1]] - p[joints[i]]).normalized, up)) < 0.5f)
                    {
                        end = i; extra = joints[i + 1]; break;
                    }
                }
            }
            if (end - start < 2) return null;
            // The middle joint is the interior joint whose distance along the limb is closest to
            // halfway, and it must fall between 25% and 75% of the limb.
            int middle = Enumerable.Range(start + 1, end - start - 1).OrderBy(i => Mathf.Abs(arc[i] - (arc[start] + arc[end]) * 0.5f)).First();
            float split = (arc[middle] - arc[start]) / (arc[end] - arc[start]);
            if (split < 0.25f || split > 0.75f) return null;
            return new[] { joints[start], joints[middle], joints[end], extra };
        }
    }
}
