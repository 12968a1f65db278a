/*
 * Loads imported model actors from the user models folder and derives runtime lookup data from
 * them. Read opens an actor's model.sptmesh by ID, and SourceMap runs humanoid source detection
 * once per ID and reuses the result on later calls. IsModel separates model actors from others by
 * their stored capture method. Bones builds a path-to-Transform map from an animation player's
 * node hierarchy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>Model actor persistence/runtime lookup helpers.</summary>
    internal static class ModelActorData
    {
        /// <summary>
        /// Matched against a definition's ProfileCaptureMethod with an exact, case-sensitive
        /// comparison.
        /// </summary>
        internal const string CaptureMethod = "SPTVFX model actor v1";
        /// <summary>
        /// Per-ID detection results; nothing here removes entries, so the first result for an ID is
        /// reused from then on.
        /// </summary>
        private static readonly Dictionary<string, HumanoidDetection.Result> Maps = new Dictionary<string, HumanoidDetection.Result>();

        internal static HumanoidDetection.Result SourceMap(string id, SPTVFXImportedModelData data = null)
        {
            HumanoidDetection.Result result;
            if (!Maps.TryGetValue(id, out result))
            {
                // Supplied data avoids a disk read; otherwise the model is read by ID, which
                // throws for an invalid ID.
                result = HumanoidRetargeter.DetectSource(data ?? Read(id));
                Maps[id] = result;
            }
            return result;
        }

        /// <summary>
        /// A null definition yields null, which never equals the constant, so the result is false.
        /// </summary>
        internal static bool IsModel(DemoActorDefinition definition) { return definition?.ProfileCaptureMethod == CaptureMethod; }

        internal static SPTVFXImportedModelData Read(string id)
        {
            // The ID is validated before it is joined into a path under the user models folder.
            if (!SPTVFXImportedModelData.ValidId(id)) throw new InvalidDataException("Invalid model actor ID.");
            string path = Path.Combine(SPTVFXWorldEditorController.UserModelsDirectory, id, "model.sptmesh");
            using (Stream input = ModelAssetFiles.OpenRead(path)) return SPTVFXImportedModelData.Read(input);
        }

        /// <summary>
        /// Skeleton node names may be duplicated in third-party rigs. Add deterministic source-index suffixes only when
        /// needed, and escape '/' inside names so an external humanoid profile cannot collide with the path separator.
        /// </summary>
        internal static Dictionary<string, Transform> Bones(SPTVFXImportedAnimationPlayer player)
        {
            Dictionary<string, Transform> result = new Dictionary<string, Transform>(StringComparer.Ordinal);
            HashSet<string> duplicateNames = new HashSet<string>(
                player.Data.Nodes.GroupBy(n => n.Name).Where(g => g.Count() > 1).Select(g => g.Key));
            for (int i = 0; i < player.Nodes.Length; i++)
            {
                Transform bone = player.Nodes[i];
                List<string> components = new List<string>();
                // Walks from node i up through Parent links until a negative parent, collecting
                // names leaf-first and then reversing them: Hand(2) with parent Spine(1) with
                // parent Root(0, parent -1) gives Root/Spine/Hand.
                for (int node = i; node >= 0; node = player.Data.Nodes[node].Parent)
                {
                    string componentName = player.Data.Nodes[node].Name;
                    // With two nodes named Hand at indices 2 and 3, the paths end in Hand [2] and
                    // Hand [3], while unique names stay bare.
                    if (duplicateNames.Contains(player.Data.Nodes[node].Name)) componentName += " [" + node + "]";
                    components.Add(componentName.Replace("/", "∕"));
                }
                components.Reverse();
                string path = string.Join("/", components);
                // The same index i is used for player.Nodes and player.Data.Nodes; if two nodes
                // still yield one path, the lower index keeps it.
                if (!result.ContainsKey(path)) result.Add(path, bone);
            }
            return result;
        }
    }
}
