/*
 * Turns an actor definition into a skinned Unity actor loaded from the plugin folder. Read pulls a
 * model id out of the definition's small JSON profile, ReadAsset checks a size-capped actor.json
 * skeleton and mesh, and Create builds the bone hierarchy, mesh, texture and material under one
 * root object. The Unity objects Create makes are collected in a Resources holder, which is
 * destroyed if any step throws and otherwise handed to the caller's retains list. Definitions that
 * ModelActorData.IsModel accepts are sent to a separate creation path. Serializable playback
 * settings for imported model clips and a small index component are also declared here.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO {
 #region ImportedActorData.cs

internal static class ImportedActorData
{
    /// <summary>
    /// IsCustom compares a definition's ProfileCaptureMethod against this exact string.
    /// </summary>
    internal const string CaptureMethod = "SPTVFX imported actor v1";
    internal sealed class Appearance
    {
        public int Version = 1;
        public string Model;
    }

    internal sealed class Bone
    {
        public string Name;
        /// <summary>
        /// ReadAsset only accepts -1 for bone 0, and for every later bone an index below its own,
        /// so each parent exists before its children are built.
        /// </summary>
        public int Parent;
        public DemoVector3 Position;
        public DemoQuaternion Rotation;
    }

    internal sealed class Asset
    {
        public int Version;
        public string Name;
        public Bone[] Bones;
        public DemoVector3[] Vertices, Normals;
        /// <summary>
        /// UV holds two floats per vertex, and Weights holds four, each paired with the BoneIndices
        /// entry at the same position.
        /// </summary>
        public float[] UV, Weights;
        public int[] Indices, BoneIndices;
    }

    internal static bool IsCustom(DemoActorDefinition definition)
    {
        // The null-conditional makes a null definition fail the capture-method comparison rather
        // than throw.
        return definition?.ProfileCaptureMethod == CaptureMethod || ModelActorData.IsModel(definition);
    }

    /// <summary>
    /// Returns null for definitions that are not custom, and throws for a custom one whose profile
    /// is empty, longer than 1024 characters, or names an invalid model.
    /// </summary>
    internal static string Read(DemoActorDefinition definition)
    {
        if (!IsCustom(definition))
        {
            return null;
        }

        if (string.IsNullOrEmpty(definition.ProfileJson) || definition.ProfileJson.Length > 1024)
        {
            throw new InvalidDataException("Invalid imported actor appearance.");
        }

        Appearance data = JsonConvert.DeserializeObject<Appearance>(definition.ProfileJson, new JsonSerializerSettings { MaxDepth = 8 });
        if (data == null || data.Version != 1 || !SPTVFXImportedModelData.ValidId(data.Model))
        {
            throw new InvalidDataException("Invalid imported actor model.");
        }

        return data.Model;
    }

    internal static Asset ReadAsset(string path)
    {
        // 32L << 20 is 32 MiB; the size is checked before the text is read. FileInfo.Length throws
        // if the file does not exist.
        if (new FileInfo(path).Length > 32L << 20)
        {
            throw new InvalidDataException("Imported actor is too large.");
        }

        Asset a = JsonConvert.DeserializeObject<Asset>(File.ReadAllText(path), new JsonSerializerSettings { MaxDepth = 16 });
        // The array lengths must agree with the vertex count: with 3 vertices there must be 3
        // normals, 6 UV floats, 12 weights and 12 bone indices. A null array yields a null length,
        // which never equals a number, so it is rejected. Weights is known to be non-null when
        // BoneIndices is compared against it, because the earlier test short-circuits.
        if (a == null || a.Version != 1 || string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 120 ||
            a.Bones == null || a.Bones.Length < 1 || a.Bones.Length > 256 ||
            a.Vertices == null || a.Vertices.Length < 3 || a.Vertices.Length > 100000 ||
            a.Normals?.Length != a.Vertices.Length || a.UV?.Length != a.Vertices.Length * 2 ||
            a.Weights?.Length != a.Vertices.Length * 4 || a.BoneIndices?.Length != a.Weights.Length ||
            a.Indices == null || a.Indices.Length > 600000 || a.Indices.Length % 3 != 0)
        {
            throw new InvalidDataException("Invalid imported actor mesh.");
        }

        HashSet<string> names = new();
        for (int i = 0; i < a.Bones.Length; i++)
        {
            Bone b = a.Bones[i];
            // Bone names must be unique and start with "Base ". For bone 0, Parent must be exactly
            // -1; bone 3 may only name bone 0, 1 or 2.
            if (b == null || string.IsNullOrEmpty(b.Name) || b.Name.Length > 100 || !names.Add(b.Name) || !b.Name.StartsWith("Base ", StringComparison.Ordinal) ||
                b.Parent >= i || b.Parent < (i == 0 ? -1 : 0) || !SPTVFXDemoController.FinitePoseVector((Vector3)b.Position) || !DriveModelBasis.Valid(b.Rotation))
            {
                throw new InvalidDataException("Invalid imported actor skeleton.");
            }
        }

        for (int i = 0; i < a.Vertices.Length; i++)
        {
            if (!SPTVFXDemoController.FinitePoseVector((Vector3)a.Vertices[i]) || !SPTVFXDemoController.FinitePoseVector((Vector3)a.Normals[i]) || !ActorAnimationData.Finite(a.UV[i * 2]) || !ActorAnimationData.Finite(a.UV[i * 2 + 1]))
            {
                throw new InvalidDataException("Invalid imported actor vertex.");
            }

            float sum = 0;
            for (int j = 0; j < 4; j++)
            {
                int k = i * 4 + j; float w = a.Weights[k];
                if (!ActorAnimationData.Finite(w) || w < 0 || w > 1 || a.BoneIndices[k] < 0 || a.BoneIndices[k] >= a.Bones.Length)
                {
                    throw new InvalidDataException("Invalid skin weights.");
                }

                sum += w;
            }

            // The tolerance is 0.001: weights 0.5, 0.3, 0.2 and 0 pass, while 0.5, 0.5, 0.1 and 0
            // sum to 1.1 and are rejected.
            if (Math.Abs(sum - 1) > 0.001f)
            {
                throw new InvalidDataException("Skin weights must sum to one.");
            }
        }

        // Each index must name an existing vertex; the count was already checked to be a multiple
        // of 3.
        if (a.Indices.Any(i => i < 0 || i >= a.Vertices.Length))
        {
            throw new InvalidDataException("Invalid imported actor triangle.");
        }

        return a;
    }

    internal static GameObject Create(DemoActorDefinition definition, Vector3 position, List<IDisposable> retains)
    {
        if (ModelActorData.IsModel(definition))
        {
            // For model definitions, Read returns the model id that the other creator receives.
            return SPTVFXWorldEditorController.CreateModelActor(Read(definition), position, retains);
        }

        string id = Read(definition);
        // The id used as a folder name has already passed ValidId inside Read.
        string folder = Path.Combine(Paths.PluginPath, "SPTVFX", "Actors", id);
        Asset asset = ReadAsset(Path.Combine(folder, "actor.json"));
        Resources resources = new();
        GameObject root = null;
        try
        {
            root = new GameObject(asset.Name);
            // The root is created inactive and is returned that way.
            root.SetActive(false);
            root.transform.position = position;
            Transform[] bones = new Transform[asset.Bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                Bone b = asset.Bones[i];
                bones[i] = new GameObject(b.Name).transform;
                // Passing false keeps the stored position and rotation relative to the parent, not
                // to the world.
                bones[i].SetParent(b.Parent < 0 ? root.transform : bones[b.Parent], false);
                bones[i].localPosition = (Vector3)b.Position;
                bones[i].localRotation = (Quaternion)b.Rotation;
            }

            // 32-bit indices are needed because up to 100000 vertices are allowed, more than
            // 16-bit indices can address.
            Mesh mesh = new() { name = asset.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            resources.Items.Add(mesh);
            mesh.vertices = asset.Vertices.Select(v => (Vector3)v).ToArray();
            mesh.normals = asset.Normals.Select(v => (Vector3)v).ToArray();
            mesh.uv = Enumerable.Range(0, asset.Vertices.Length).Select(i => new Vector2(asset.UV[i * 2], asset.UV[i * 2 + 1])).ToArray();
            mesh.triangles = asset.Indices;
            mesh.boneWeights = Enumerable.Range(0, asset.Vertices.Length).Select(i => new BoneWeight
            {
                boneIndex0 = asset.BoneIndices[i * 4],
                boneIndex1 = asset.BoneIndices[i * 4 + 1],
                boneIndex2 = asset.BoneIndices[i * 4 + 2],
                boneIndex3 = asset.BoneIndices[i * 4 + 3],
                weight0 = asset.Weights[i * 4],
                weight1 = asset.Weights[i * 4 + 1],
                weight2 = asset.Weights[i * 4 + 2],
                weight3 = asset.Weights[i * 4 + 3]
            }).ToArray();
            // Each bind pose is the bone's world-to-local matrix times the root's local-to-world
            // matrix, taken from the hierarchy just built. The current pose therefore becomes the
            // rest pose, and vertices are read in root space.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            string texturePath = Path.Combine(folder, "albedo.jpg");
            // 16 << 20 is a 16 MiB cap on the JPEG file.
            if (new FileInfo(texturePath).Length > 16 << 20)
            {
                throw new InvalidDataException("Imported actor texture is too large.");
            }

            // LoadImage resizes this 2x2 texture to the image's size; true requests mipmaps.
            Texture2D texture = new(2, 2, TextureFormat.RGB24, true);
            // The texture is registered before loading, so it is destroyed if loading or the 8192
            // size check fails.
            resources.Items.Add(texture);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(texturePath)) || texture.width > 8192 || texture.height > 8192)
            {
                throw new InvalidDataException("Invalid imported actor texture.");
            }

            texture.anisoLevel = 4;
            Material material = new(Shader.Find("Standard")) { name = asset.Name, mainTexture = texture };
            resources.Items.Add(material);
            material.SetFloat("_Glossiness", 0.25f);
            material.SetFloat("_Metallic", 0);

            SkinnedMeshRenderer renderer = root.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            renderer.rootBone = bones[0];
            renderer.sharedMaterial = material;
            renderer.updateWhenOffscreen = true;
            // Ownership of the mesh, texture and material passes to the caller only on success.
            retains.Add(resources);
            return root;
        }
        catch
        {
            // Destroying the root also removes the bone objects parented under it; the exception
            // is then rethrown.
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }

            resources.Dispose();
            throw;
        }
    }

    private sealed class Resources : IDisposable
    {
        internal readonly List<UnityEngine.Object> Items = new();
        /// <summary>
        /// Unity's overloaded null check skips objects that are already destroyed, and Clear stops
        /// a repeated Dispose from destroying them again.
        /// </summary>
        public void Dispose()
        {
            foreach (UnityEngine.Object o in Items)
            {
                if (o != null)
                {
                    UnityEngine.Object.Destroy(o);
                }
            }

            Items.Clear();
        }
    }
}
#endregion
    #region ImportedModelActors.cs

/// <summary>
/// Defaults are on, looping, speed 1, and a MotionNode of -1.
/// </summary>
[Serializable]
internal sealed class ImportedModelPlayback
{
    public int ClipIndex;
    public bool Enabled = true;
    public bool Loop = true;
    public float Speed = 1, StartTime, Offset;
    public int MotionNode = -1;
    public ImportedAnimationEdits Edits;
    public List<ImportedAnimationPlacement> Sequence;
}

internal sealed class SPTVFXImportedAnimationNode : MonoBehaviour
{
    public int Index;
}
#endregion
}
