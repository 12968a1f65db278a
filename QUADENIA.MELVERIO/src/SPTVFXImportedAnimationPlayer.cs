/*
 * Poses an imported model's node transforms and shape weights from its clips, either one clip at a
 * time or as a sequence of placements that are crossfaded and chained end to end. Bind maps node
 * indexes to child transforms, collects meshes and deformation parts, and must run before
 * sampling. Sample evaluates source tracks over the bind pose, layers accepted correction edits on
 * top, updates the deformations and refits the selection collider to the posed bounds. _clip,
 * _time and _sampledEdits cache the last pose so repeated calls with the same input do nothing.
 * The _position, _rotation and _scale arrays are scratch buffers shared by all track evaluation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    sealed class SPTVFXImportedAnimationPlayer : MonoBehaviour
    {
        /// <summary>
        /// Keyed by part index; the part in a shape channel id looks up this key.
        /// </summary>
        readonly Dictionary<int, ImportedDeformationInstance> _deformations = new Dictionary<int, ImportedDeformationInstance>();
        readonly float[] _position = new float[3];
        readonly float[] _rotation = new float[4];
        readonly float[] _scale = new float[3];
        /// <summary>
        /// -1 and NaN mean nothing is cached. NaN never compares equal, so the next Sample always
        /// resamples.
        /// </summary>
        int _clip = -1;
        float _time = float.NaN;

        internal SPTVFXImportedModelData Data;
        Transform[] _nodes;
        MeshFilter[] _meshes;
        BoxCollider _selection;
        ImportedAnimationEdits _sampledEdits;
        ImportedModelPlayback _sequencePlayback;

        internal bool ActorDriven;
        Vector3[] _actorPositions;
        Vector3[] _actorScales;
        Quaternion[] _actorRotations;

        void LateUpdate()
        {
            if (ActorDriven) RefreshActorGeometry();
        }

        /// <summary>
        /// Does nothing before Bind. The first call allocates the caches and counts as a change.
        /// Later calls compare each node's local position, rotation and scale exactly against the
        /// previous call, and update deformations and bounds only when one of them differs.
        /// </summary>
        internal void RefreshActorGeometry()
        {
            if (_nodes == null) return;
            bool dirty = _actorPositions == null;
            if (dirty)
            {
                _actorPositions = new Vector3[_nodes.Length];
                _actorScales = new Vector3[_nodes.Length];
                _actorRotations = new Quaternion[_nodes.Length];
            }
            for (int i = 0; i < _nodes.Length; i++)
            {
                Transform node = _nodes[i];
                Vector3 position = node.localPosition;
                Quaternion rotation = node.localRotation;
                Vector3 scale = node.localScale;
                dirty |= !position.Equals(_actorPositions[i]) || !rotation.Equals(_actorRotations[i]) || !scale.Equals(_actorScales[i]);
                _actorPositions[i] = position;
                _actorRotations[i] = rotation;
                _actorScales[i] = scale;
            }
            if (!dirty) return;
            foreach (ImportedDeformationInstance deformation in _deformations.Values) deformation.Update();
            UpdateSelectionBounds();
        }
        internal Transform[] Nodes { get { return _nodes; } }

        /// <summary>
        /// Null edits always pass. Otherwise the edits must name this model's id and a source clip
        /// it has. Every channel must then point at a bound node, or at an existing deformation
        /// part and a shape target inside its weights.
        /// </summary>
        internal bool Accepts(ImportedAnimationEdits edits)
        {
            if (edits == null) return true;
            if (edits.Model != GetComponent<SPTVFXImportedModelRoot>()?.ModelId || edits.SourceClip >= Data.Clips.Count) return false;
            return edits.Clip.Channels.All(delegate(ActorAnimationChannel channel)
            {
                int node, part, target;
                ImportedDeformationInstance deformation;
                if (ImportedAnimationEdits.Node(channel.Id, out node)) return node < _nodes.Length;
                return ImportedAnimationEdits.Shape(channel.Id, out part, out target)
                    && _deformations.TryGetValue(part, out deformation) && target < deformation.Weights.Length;
            });
        }

        /// <summary>
        /// Each SPTVFXImportedAnimationNode child fills the slot of its Index, and any slot left
        /// empty throws, so the hierarchy must cover every node in data. Meshes that carry a
        /// deformation marker are left out of _meshes; their bounds come from the deformation
        /// instance instead.
        /// </summary>
        internal void Bind(SPTVFXImportedModelData data, IList<ImportedDeformationPart> deformations = null)
        {
            Data = data;
            _nodes = new Transform[data.Nodes.Count];
            foreach (SPTVFXImportedAnimationNode node in GetComponentsInChildren<SPTVFXImportedAnimationNode>(true))
            {
                _nodes[node.Index] = node.transform;
            }
            if (_nodes.Any(delegate(Transform node) { return node == null; })) throw new InvalidDataException("Imported animation hierarchy is incomplete.");

            _meshes = GetComponentsInChildren<MeshFilter>(true)
                .Where(delegate(MeshFilter mesh) { return mesh.GetComponent<SPTVFXImportedDeformationMarker>() == null; }).ToArray();
            _selection = GetComponent<BoxCollider>();
            if (deformations != null)
            {
                // ToDictionary throws if two markers share a PartIndex, and the lookup below
                // throws if a part has no marker. Each part therefore needs exactly one marker.
                Dictionary<int, SPTVFXImportedDeformationMarker> markers = GetComponentsInChildren<SPTVFXImportedDeformationMarker>(true)
                    .ToDictionary(delegate(SPTVFXImportedDeformationMarker marker) { return marker.PartIndex; });
                foreach (var part in deformations)
                {
                    _deformations.Add(part.PartIndex, new ImportedDeformationInstance(part, markers[part.PartIndex].transform, _nodes));
                    // Only parts that have shape names get a ShapeNames entry.
                    if (part.ShapeNames.Length > 0) ShapeNames.Add(part.PartIndex, part.ShapeNames);
                }
            }
            RestoreBindPose();
        }
        internal readonly Dictionary<int, string[]> ShapeNames = new Dictionary<int, string[]>();

        /// <summary>
        /// Resets every node to its bind transform and every deformation to reset weights, then
        /// clears the sample cache. Pass false when a new pose will be sampled and refreshed right
        /// afterwards; this skips the geometry and bounds update.
        /// </summary>
        void RestoreBindPose(bool updateGeometry = true)
        {
            for (int i = 0; i < _nodes.Length; i++)
            {
                var node = Data.Nodes[i];
                SetPose(_nodes[i], node.Position, node.Rotation, node.Scale);
            }
            foreach (var deformation in _deformations.Values)
            {
                deformation.ResetWeights();
                if (updateGeometry) deformation.Update();
            }
            _clip = -1;
            _time = float.NaN;
            if (updateGeometry) UpdateSelectionBounds();
        }

        internal void Sample(ImportedModelPlayback playback, float playhead, bool force = false)
        {
            // A playback with a Sequence goes entirely through SampleSequence.
            if (playback?.Sequence != null)
            {
                SampleSequence(playback, playhead, force);
                return;
            }
            // On leaving sequence mode, the clip cached by the sequence is dropped so the
            // single-clip cache cannot match a pose the sequence built.
            if (_sequencePlayback != null)
            {
                _clip = -1;
                _sequencePlayback = null;
            }
            // A null playback means clip 0, enabled, with no edits. A disabled playback or an
            // out-of-range clip falls back to the bind pose only once, because RestoreBindPose
            // sets _clip to -1.
            bool enabled = playback?.Enabled ?? true;
            int clip = playback?.ClipIndex ?? 0;
            if (!enabled || clip < 0 || clip >= Data.Clips.Count)
            {
                if (_clip != -1) RestoreBindPose();
                return;
            }

            var animation = Data.Clips[clip];
            float time = ImportedModelPlaybackData.TimeAt(playback, animation.Duration, playhead);
            var edits = playback?.Edits;
            // Edits compare by reference, so a different edits object forces a resample even when
            // its content is equal.
            if (_clip == clip && _time == time && _sampledEdits == edits && !force) return;
            // Source channels overwrite only the nodes they animate, so staying on one clip
            // without edits needs no reset. A clip change could leave nodes posed by the old clip,
            // and edits add onto the pose. Both cases therefore start from the bind pose, or
            // offsets would pile up across samples.
            if (_clip != clip || edits != null || _sampledEdits != null) RestoreBindPose(false);
            SampleSourcePose(clip, time, edits);
            foreach (ImportedDeformationInstance deformation in _deformations.Values) deformation.Update();
            _clip = clip;
            _time = time;
            _sampledEdits = edits;
            UpdateSelectionBounds();
        }

        /// <summary>
        /// Each node channel copies the node's bind values into the scratch buffers, evaluates its
        /// tracks into them and writes the result to the transform. Morph channels evaluate
        /// straight into the deformation weights. Edits apply only when they target this clip index
        /// and pass Accepts.
        /// </summary>
        private void SampleSourcePose(int clipIndex, float time, ImportedAnimationEdits edits)
        {
            var animation = Data.Clips[clipIndex];
            foreach (var channel in animation.Channels)
            {
                var node = Data.Nodes[channel.NodeIndex];
                Array.Copy(node.Position, _position, 3);
                Array.Copy(node.Rotation, _rotation, 4);
                Array.Copy(node.Scale, _scale, 3);
                SPTVFXImportedModelData.EvaluateTrack(channel.PositionKeys, time, _position, 3, false);
                SPTVFXImportedModelData.EvaluateTrack(channel.RotationKeys, time, _rotation, 4, true);
                SPTVFXImportedModelData.EvaluateTrack(channel.ScaleKeys, time, _scale, 3, false);
                SetPose(_nodes[channel.NodeIndex], _position, _rotation, _scale);
            }
            foreach (var channel in animation.MorphChannels)
            {
                var deformation = _deformations[channel.PartIndex];
                SPTVFXImportedModelData.EvaluateTrack(channel.WeightKeys, time, deformation.Weights, deformation.Weights.Length, false);
            }
            if (edits != null && edits.SourceClip == clipIndex && Accepts(edits)) ApplyEdits(edits.Clip, time);
        }
        private readonly ActorAnimationKey _editSample = new ActorAnimationKey();
        /// <summary>
        /// Edits are sampled in frames: seconds × Fps, clamped to 0..Frames, so 0.5 s at 30 fps
        /// reads frame 15. Node channels add position and multiply rotation and scale onto the pose
        /// already set. Shape channels add the sampled Position.X to one weight.
        /// </summary>
        private void ApplyEdits(ActorAnimationClip clip, float seconds)
        {
            foreach (ActorAnimationChannel channel in clip.Channels)
            {
                if (channel.Keys.Count == 0) continue;
                ActorAnimationData.Sample(channel, Mathf.Clamp(seconds * clip.Fps, 0, clip.Frames), _editSample);
                int node;
                if (ImportedAnimationEdits.Node(channel.Id, out node))
                {
                    Transform target = _nodes[node];
                    target.localPosition += (Vector3)_editSample.Position;
                    target.localRotation *= (Quaternion)_editSample.Rotation;
                    target.localScale = Vector3.Scale(target.localScale, (Vector3)_editSample.Scale);
                }
                else
                {
                    int part, index;
                    if (ImportedAnimationEdits.Shape(channel.Id, out part, out index)) _deformations[part].Weights[index] += _editSample.Position.X;
                }
            }
        }

        private static void SetPose(Transform node, float[] position, float[] rotation, float[] scale)
        {
            node.localPosition = new Vector3(position[0], position[1], position[2]);
            node.localRotation = new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]);
            node.localScale = new Vector3(scale[0], scale[1], scale[2]);
        }

        /// <summary>
        /// Fits the selection box around all meshes and deformation parts in this object's local
        /// space. With no collider, or nothing to measure, the box is left as it is.
        /// </summary>
        void UpdateSelectionBounds()
        {
            if (_selection == null || (_meshes.Length == 0 && _deformations.Count == 0)) return;
            Matrix4x4 worldToSelf = transform.worldToLocalMatrix;
            bool first = true;
            Bounds bounds = default(Bounds);
            foreach (MeshFilter mesh in _meshes)
            {
                Bounds source = mesh.sharedMesh.bounds;
                Matrix4x4 toSelf = worldToSelf * mesh.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0 to 2 of i pick the sign on each axis, so the loop visits all eight
                    // corners; i = 5 (binary 101) gives (+1, -1, +1).
                    Vector3 sign = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    Vector3 corner = toSelf.MultiplyPoint3x4(source.center + Vector3.Scale(source.extents, sign));
                    if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; }
                    else bounds.Encapsulate(corner);
                }
            }
            foreach (ImportedDeformationInstance deformation in _deformations.Values)
            {
                Bounds part = ImportedDeformationPart.TransformBounds(deformation.LocalBounds, worldToSelf * deformation.Transform.localToWorldMatrix);
                if (first) { bounds = part; first = false; }
                else bounds.Encapsulate(part);
            }
            _selection.center = bounds.center;
            // Each side is at least 0.001, so the box never collapses to zero size on any axis.
            _selection.size = Vector3.Max(bounds.size, Vector3.one * 0.001f);
        }

        void OnDestroy()
        {
            foreach (ImportedDeformationInstance deformation in _deformations.Values) deformation.Dispose();
        }

        /// <summary>
        /// A null playback passes. Otherwise the clip index, motion node and edits must fit this
        /// model. Every placement must name an existing clip, end its source range within that
        /// clip's duration plus 1e-5, and carry acceptable edits.
        /// </summary>
        internal bool Accepts(ImportedModelPlayback playback)
        {
            if (playback == null) return true;
            if (playback.ClipIndex >= Data.Clips.Count || playback.MotionNode >= _nodes.Length || !Accepts(playback.Edits)) return false;
            return playback.Sequence == null || playback.Sequence.All(delegate(ImportedAnimationPlacement clip)
            {
                return clip.ClipIndex < Data.Clips.Count && clip.SourceOut <= Data.Clips[clip.ClipIndex].Duration + 1E-05f && Accepts(clip.Edits);
            });
        }

        /// <summary>
        /// PrepareSequenceTravel rebuilds these when the playback object changes: the placements in
        /// play order and, for each one, the motion node's anchor, origin and per-loop travel.
        /// </summary>
        float _sequenceTime = float.NaN;
        ImportedAnimationPlacement[] _sequenceClips;
        Vector3[] _sequenceAnchors, _sequenceOrigins, _sequenceCycles;
        int _sequenceMotionNode = -1;
        /// <summary>
        /// These buffers hold the previous placement's pose during a crossfade. They are allocated
        /// on the first blend and reused afterwards.
        /// </summary>
        readonly Dictionary<int, float[]> _blendShapes = new Dictionary<int, float[]>();
        Vector3[] _blendPositions, _blendScales;
        Quaternion[] _blendRotations;

        void SampleSequence(ImportedModelPlayback playback, float time, bool force)
        {
            // A new playback object rebuilds the placement order and travel data. The same object
            // resamples only when the time differs or force is set.
            bool changed = _sequencePlayback != playback;
            if (!changed && _sequenceTime == time && !force) return;
            if (changed)
            {
                _sequencePlayback = playback;
                // A playback that fails Accepts yields no placements, which leads to the bind pose
                // below.
                _sequenceClips = Accepts(playback) ? ImportedAnimationSequenceData.Ordered(playback.Sequence) : new ImportedAnimationPlacement[0];
                PrepareSequenceTravel(playback.MotionNode);
            }
            _sequenceTime = time;
            _sampledEdits = null;
            if (!playback.Enabled || _sequenceClips.Length == 0) { RestoreBindPose(); return; }
            // When a previous placement exists, Blend gives the current one's weight. Below 1, the
            // previous placement is sampled first and its pose is saved. The current one is then
            // sampled, and each node and weight moves from the saved pose toward it by mix; at
            // 0.25 a node sits a quarter of the way from the old pose.
            int index = ImportedAnimationSequenceData.At(_sequenceClips, time);
            ImportedAnimationPlacement clip = _sequenceClips[index];
            float mix = index > 0 ? ImportedAnimationSequenceData.Blend(_sequenceClips[index - 1], clip, time) : 1;
            if (mix < 1)
            {
                SampleSequencePose(index - 1, time);
                if (_blendPositions == null)
                {
                    _blendPositions = new Vector3[_nodes.Length];
                    _blendScales = new Vector3[_nodes.Length];
                    _blendRotations = new Quaternion[_nodes.Length];
                    foreach (var deformation in _deformations) _blendShapes[deformation.Key] = new float[deformation.Value.Weights.Length];
                }
                for (int i = 0; i < _nodes.Length; i++)
                {
                    _blendPositions[i] = _nodes[i].localPosition;
                    _blendRotations[i] = _nodes[i].localRotation;
                    _blendScales[i] = _nodes[i].localScale;
                }
                foreach (var deformation in _deformations) Array.Copy(deformation.Value.Weights, _blendShapes[deformation.Key], deformation.Value.Weights.Length);
            }
            SampleSequencePose(index, time);
            if (mix < 1)
            {
                for (int i = 0; i < _nodes.Length; i++)
                {
                    _nodes[i].localPosition = Vector3.LerpUnclamped(_blendPositions[i], _nodes[i].localPosition, mix);
                    _nodes[i].localRotation = Quaternion.SlerpUnclamped(_blendRotations[i], _nodes[i].localRotation, mix);
                    _nodes[i].localScale = Vector3.LerpUnclamped(_blendScales[i], _nodes[i].localScale, mix);
                }
                foreach (var deformation in _deformations)
                {
                    var weights = deformation.Value.Weights;
                    for (int i = 0; i < weights.Length; i++) weights[i] = Mathf.LerpUnclamped(_blendShapes[deformation.Key][i], weights[i], mix);
                }
            }
            foreach (ImportedDeformationInstance deformation in _deformations.Values) deformation.Update();
            _clip = clip.ClipIndex;
            // NaN keeps a later single-clip Sample from matching this sequence pose through the
            // cache.
            _time = float.NaN;
            UpdateSelectionBounds();
        }

        /// <summary>
        /// Samples one placement at its mapped source time, starting from the bind pose. It then
        /// shifts every root node (Parent &lt; 0) so the motion node lands at the anchor plus
        /// SequenceTravel, or exactly at the anchor for in-place placements. y is zeroed, so
        /// vertical motion stays as animated.
        /// </summary>
        private void SampleSequencePose(int index, float time)
        {
            var clip = _sequenceClips[index];
            float source = ImportedAnimationSequenceData.SourceTime(clip, time, out double loops);
            RestoreBindPose(false);
            SampleSourcePose(clip.ClipIndex, source, clip.Edits);
            if (_sequenceMotionNode < 0) return;
            Vector3 delta = clip.InPlace ? _sequenceAnchors[index] - SequenceRootPoint(clip.ClipIndex, source)
                : _sequenceAnchors[index] - _sequenceOrigins[index] + _sequenceCycles[index] * (float)loops;
            delta.y = 0;
            for (int i = 0; i < _nodes.Length; i++) if (Data.Nodes[i].Parent < 0) _nodes[i].localPosition += delta;
        }

        /// <summary>
        /// A negative motionNode means one is picked automatically from channels in all clips that
        /// have at least two position keys whose values change. The node with the fewest ancestors
        /// wins, and on a tie the first one found wins. If nothing moves, the travel data stays
        /// zero and no root shifting happens.
        /// </summary>
        private void PrepareSequenceTravel(int motionNode)
        {
            _sequenceMotionNode = motionNode;
            if (motionNode < 0)
            {
                int deepest = int.MaxValue;
                foreach (var channel in Data.Clips.SelectMany(delegate(SPTVFXImportedModelData.Clip clip) { return clip.Channels; }))
                {
                    var keys = channel.PositionKeys;
                    if (keys == null || keys.Times.Length < 2) continue;
                    bool moves = false;
                    // Values hold three floats per key. i % 3 compares each later component with
                    // the same component of the first key, and any change over 1e-5 counts as
                    // motion.
                    for (int i = 3; i < keys.Values.Length; i++) if (Math.Abs(keys.Values[i] - keys.Values[i % 3]) > 1E-05f) { moves = true; break; }
                    if (!moves) continue;
                    int depth = 0;
                    for (int node = channel.NodeIndex; Data.Nodes[node].Parent >= 0; node = Data.Nodes[node].Parent) depth++;
                    if (depth < deepest) { deepest = depth; _sequenceMotionNode = channel.NodeIndex; }
                }
            }
            int count = _sequenceClips.Length;
            _sequenceAnchors = new Vector3[count];
            _sequenceOrigins = new Vector3[count];
            _sequenceCycles = new Vector3[count];
            if (_sequenceMotionNode < 0) return;
            for (int i = 0; i < count; i++)
            {
                var clip = _sequenceClips[i];
                float source = ImportedAnimationSequenceData.SourceTime(clip, clip.Start, out double loops);
                // The cycle is the motion node's displacement over one pass of
                // SourceIn..SourceOut. The origin is its position at the placement's Start,
                // counting completed loops. The anchor continues from the previous placement: if
                // clip 0 is anchored at (0,0,0) and has travelled (2,0,0) by clip 1's Start, clip
                // 1 is anchored at (2,0,0).
                _sequenceCycles[i] = SequenceRootPoint(clip.ClipIndex, clip.SourceOut) - SequenceRootPoint(clip.ClipIndex, clip.SourceIn);
                _sequenceOrigins[i] = SequenceRootPoint(clip.ClipIndex, source) + _sequenceCycles[i] * (float)loops;
                _sequenceAnchors[i] = i == 0 ? SequenceRootPoint(clip.ClipIndex, source) : _sequenceAnchors[i - 1] + SequenceTravel(i - 1, clip.Start);
            }
        }

        /// <summary>
        /// Horizontal distance the motion node has covered within this placement since its start,
        /// with completed loops counted as whole cycles; zero for in-place placements.
        /// </summary>
        private Vector3 SequenceTravel(int index, float time)
        {
            var clip = _sequenceClips[index];
            if (clip.InPlace) return Vector3.zero;
            float source = ImportedAnimationSequenceData.SourceTime(clip, time, out double loops);
            Vector3 travel = SequenceRootPoint(clip.ClipIndex, source) + _sequenceCycles[index] * (float)loops - _sequenceOrigins[index];
            travel.y = 0;
            return travel;
        }

        /// <summary>
        /// Composes each local TRS from the motion node up through its parents, each evaluated at
        /// time over the node's bind values. Multiplying each parent matrix on the left applies the
        /// child first. Returns the motion node's origin in the model root's space, and overwrites
        /// the scratch buffers along the way.
        /// </summary>
        private Vector3 SequenceRootPoint(int clipIndex, float time)
        {
            Matrix4x4 result = Matrix4x4.identity;
            var clip = Data.Clips[clipIndex];
            for (int node = _sequenceMotionNode; node >= 0; node = Data.Nodes[node].Parent)
            {
                var channel = clip.Channels.FirstOrDefault(delegate(SPTVFXImportedModelData.Channel candidate) { return candidate.NodeIndex == node; });
                var source = Data.Nodes[node];
                Array.Copy(source.Position, _position, 3);
                Array.Copy(source.Rotation, _rotation, 4);
                Array.Copy(source.Scale, _scale, 3);
                SPTVFXImportedModelData.EvaluateTrack(channel?.PositionKeys, time, _position, 3, false);
                SPTVFXImportedModelData.EvaluateTrack(channel?.RotationKeys, time, _rotation, 4, true);
                SPTVFXImportedModelData.EvaluateTrack(channel?.ScaleKeys, time, _scale, 3, false);
                result = Matrix4x4.TRS(new Vector3(_position[0], _position[1], _position[2]), new Quaternion(_rotation[0], _rotation[1], _rotation[2], _rotation[3]),
                    new Vector3(_scale[0], _scale[1], _scale[2])) * result;
            }
            return result.MultiplyPoint3x4(Vector3.zero);
        }
    }
}
