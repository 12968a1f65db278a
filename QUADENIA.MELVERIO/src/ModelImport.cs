/*
 * Plain data carriers for model import: options and per-material texture bindings going in, and
 * inspection reports of resolved texture candidates, progress updates, and the final or
 * motion-only result coming out. None of these types holds logic, and their collection fields
 * start empty rather than null so readers can enumerate them without null checks.
 */
using System.Collections.Generic;

namespace QUADENIA.MELVERIO
{
    internal sealed class ModelImportOptions
    {
        public string SourcePath;
        public string Name;
        public string TextureDirectory;
        public string PackageDirectory;
        /// <summary>
        /// Scale starts at 1 and ImportTextures at true; every other option starts at its type
        /// default.
        /// </summary>
        public float Scale = 1f;
        public int Units;
        public int UpAxis;
        public bool RecalculateNormals, DoubleSided, ImportTextures = true;
        public List<ModelImportMaterialBinding> TextureBindings = new List<ModelImportMaterialBinding>();
    }
    internal sealed class ModelImportMaterialBinding
    {
        public int MaterialIndex;
        public string MaterialName;
        public string Albedo, Normal, Height, Metallic, Roughness, Opacity, Emission;
    }
    internal sealed class ModelImportTextureInspection { public string Channel, ResolvedPath, Status; public string[] Candidates = new string[0]; }
    internal sealed class ModelImportMaterialInspection { public int MaterialIndex, Parts; public string Name; public List<ModelImportTextureInspection> Textures = new List<ModelImportTextureInspection>(); }
    internal sealed class ModelImportInspection { public string SourcePath, PackageDirectory; public string[] Warnings = new string[0]; public List<ModelImportMaterialInspection> Materials = new List<ModelImportMaterialInspection>(); }
    internal sealed class ModelImportProgress { public float Fraction; public string Message; }
    internal sealed class ModelImportResult
    {
        public string Id, Name; public int Parts, Triangles, Vertices, Animations, SkinnedParts, MorphTargets;
        /// <summary>
        /// Minimum and Maximum have no initializer and stay null until set, unlike Warnings.
        /// </summary>
        public float[] Minimum, Maximum; public string[] Warnings = new string[0];
    }
    internal sealed class ModelImportRequest
    {
        public ModelImportOptions Options; public string OutputDirectory;
    }
    internal sealed class MotionImportResult
    {
        internal SPTVFXImportedModelData Data;
        internal string[] Warnings;
    }
}
