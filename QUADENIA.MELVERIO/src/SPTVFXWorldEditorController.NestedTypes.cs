/*
 * Declares the editor controller's static caches and its nested data records. Static dictionaries,
 * shared by every controller instance, keep pick geometry per mesh, readable textures per texture,
 * fixture owners and surface groups, and the scene-light list with its scene handles.
 * ImportedModelAsset is a reference-counted holder of an imported template and its Unity
 * resources. It starts with one reference for its creator, each Retain adds one and returns a
 * lease that releases once, and the final release destroys the template and every listed resource.
 * The remaining classes are plain field bags for templates, selection values, animation snapshots,
 * created entries, runtime object state, clipboard entries and undo history.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using UnityEngine.Video;
using EFT;
using Comfort.Common;
using BepInEx.Configuration;
using EFT.Interactive;
using Font = UnityEngine.Font;
using Screen = UnityEngine.Screen;
using Image = UnityEngine.UI.Image;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Keyed by Mesh reference, so each distinct mesh object gets its own cached geometry.
        /// </summary>
        private static readonly Dictionary<Mesh, PickGeometry> PickMeshes = new Dictionary<Mesh, PickGeometry>();
        private static readonly Dictionary<Behaviour, Transform> FixtureOwners=new Dictionary<Behaviour,Transform>();
        private static readonly HashSet<Behaviour> ExplicitFixtureOwners=new HashSet<Behaviour>();
        private static readonly Dictionary<Behaviour, FixtureSurface[]> FixtureGroups=new Dictionary<Behaviour,FixtureSurface[]>();
        private static readonly string[] FixtureWords = { "lamp", "light", "luminaire", "neon", "fluorescent" };
        /// <summary>
        /// Starts as an empty array rather than null, as does the matching handle array below.
        /// </summary>
        private static SceneLight[] _sceneLights = Array.Empty<SceneLight>();
        private static readonly HashSet<Behaviour> SceneLightSources=new HashSet<Behaviour>();
        private static int[] _sceneLightSceneHandles = Array.Empty<int>();
        private static readonly Dictionary<Texture2D, PickAlpha> PickAlphas=new Dictionary<Texture2D,PickAlpha>();
        private sealed class PickGeometry
        {
            internal Vector3[] Vertices;
            internal int[][] Triangles;
            internal Vector2[] Uv;
            internal int Used;
        }
        private sealed class FixtureSurface
        {
            internal MeshRenderer Renderer;
            internal Transform Root;
        }
        internal sealed class ImportedAnimationSelection
        {
            internal string[] ClipNames;
            internal float[] ClipDurations;
            internal ImportedModelPlayback Playback;
            internal string Key;
            internal string Name;
        }
        private sealed class ImportedModelManifest
        {
            public int FormatVersion { get; set; }
            public string Id { get; set; }
            public string Name { get; set; }
            public string Category { get; set; }
            public string MeshFile { get; set; }
        }
        private sealed class ImportedModelAsset
        {
            /// <summary>
            /// The creator holds the first reference; Retain adds more.
            /// </summary>
            private int _references = 1;
            /// <summary>
            /// True only when no lease is outstanding. Example: one Retain raises the count to 2
            /// and makes this false; disposing that lease returns it to 1.
            /// </summary>
            internal bool Unused { get { return _references == 1; } }
            internal IDisposable Retain()
            {
                // After the count has reached zero, the asset cannot be revived; Retain throws
                // instead.
                if (_references <= 0)
                {
                    throw new System.ObjectDisposedException("ImportedModelAsset");
                }
                _references++;
                return new Lease(this);
            }
            private sealed class Lease : IDisposable
            {
                private ImportedModelAsset _owner;
                internal Lease(ImportedModelAsset owner)
                {
                    _owner = owner;
                }
                public void Dispose()
                {
                    // Clearing the owner first makes a second Dispose on the same lease do
                    // nothing, so one lease never releases twice.
                    ImportedModelAsset owner = _owner;
                    _owner = null;
                    if (owner == null)
                    {
                        return;
                    }
                    owner.Dispose();
                }
            }
            internal GameObject Template;
            internal ImportedVehicleLamps Lamps;
            internal DriveCollisionGeometry Collision;
            internal readonly List<ImportedDeformationPart> DeformationData = new List<ImportedDeformationPart>();
            internal SPTVFXImportedModelData AnimationData;
            internal readonly List<UnityEngine.Object> Resources = new List<UnityEngine.Object>();
            internal readonly Dictionary<string,Texture2D> Textures=new Dictionary<string,Texture2D>(StringComparer.Ordinal);
            internal void Dispose()
            {
                // Each call drops one reference, and cleanup runs only on the transition to zero.
                // Example: a count of 2 becomes 1 and returns; a count of 1 becomes 0 and
                // destroys. Calls made at zero or below do nothing.
                if (_references <= 0 || --_references > 0)
                {
                    return;
                }
                if (Template != null)
                {
                    // Unity's Object.Destroy is deferred to the end of the current frame, not
                    // immediate.
                    UnityEngine.Object.Destroy(Template);
                }
                foreach (UnityEngine.Object resource in Resources)
                {
                    if (resource != null)
                    {
                        UnityEngine.Object.Destroy(resource);
                    }
                }
                // Emptying the list means the destroyed objects are no longer referenced from
                // here.
                Resources.Clear();
            }
        }
        private sealed class PickAlpha
        {
            internal Texture2D Readable;
            internal int Used;
        }
        public sealed class ObjectTemplate
        {
            /// <summary>
            /// The default origin label for a template that is not given another one.
            /// </summary>
            public string Origin = "Current map";
            public string CatalogIdentity;
            public string Key;
            public string Path;
            public string Name;
            public string Category;
            public string ImportedModelId;
        }
        public sealed class SelectionParameters
        {
            public string Key;
            public string Name;
            public bool IsLight;
            public bool HasLight;
            public bool Multiple;
            public bool LocalSpace;
            public Vector3 Position;
            public Vector3 Rotation;
            public Vector3 Scale;
            public string LightType;
            public Color LightColor;
            public float LightIntensity;
            public float LightRange;
            public float LightSpotAngle;
            public bool LightIsComposite;
            public float LightSourceIntensity;
            public float LightSourceRange;
            public bool LightEnabled;
            public bool LightFlickerEnabled;
            public string LightFlickerPreset;
            public float LightFlickerAmount;
            public float LightFlickerSpeed;
            public int LightFlickerSeed;
        }
        public sealed class AnimationTargetSnapshot
        {
            public string Key;
            public string Path;
            public string Name;
            public bool IsLight;
            public bool HasLight;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
            public bool Visible;
            public bool FlickerEnabled;
            public string FlickerPreset;
            public float FlickerAmount;
            public float FlickerSpeed;
            public int FlickerSeed;
            public string LightPayload;
        }
        public sealed class ProjectCreatedEntry
        {
            public string Key;
            public string Name;
            public bool IsLight;
            public bool HasLight;
            public bool Hidden;
            public bool Deleted;
        }
        private sealed class RuntimeObjectState
        {
            public Transform Transform;
            public SPTVFXImportedAnimationPlayer ImportedAnimation;
            public Vector3 OriginalLocalPosition;
            public Quaternion OriginalLocalRotation;
            public Vector3 OriginalLocalScale;
            public Renderer[] Renderers;
            public Light[] Lights;
            public List<ObjectLightOverride> OriginalLights;
            public bool? Hidden;
            public Collider[] Colliders;
            public bool[] ColliderEnabled;
            public bool CollisionHidden;
            public bool IsClone;
        }
        private sealed class LightHelperVisual
        {
            public GameObject Root;
            public MeshRenderer Renderer;
            /// <summary>
            /// A per-visual MaterialPropertyBlock lets the renderer override shader properties
            /// without creating a new material instance.
            /// </summary>
            public readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }
        private sealed class ClipboardEntry
        {
            public string OriginalTargetKey;
            public SPTVFXWorldLightEdit Light;
            public SceneMember SceneMember;
            public SceneGroup SceneGroup;
            public Vector3 LightParentPosition;
            /// <summary>
            /// Defaults to identity because default(Quaternion) is all zeros, which is not a valid
            /// rotation.
            /// </summary>
            public Quaternion LightParentRotation = Quaternion.identity;
            public string SourceTargetKey;
            public string SourceTargetPath;
            public string SourceTargetName;
            public string PrimitiveKind;
            public string ImportedModelId;
            public Vector3 RelativePosition;
            public ImportedModelPlayback ImportedAnimation;
            public List<ObjectLightOverride> EmbeddedLights;
            public ScreenMediaData Screen;
            public Quaternion Rotation;
            public Vector3 Scale;
        }
        private sealed class EditorHistoryState
        {
            public string DocumentJson;
            public string TimelineJson;
            public string SelectedObjectKey;
            public string SelectedObjectPath;
            public string SelectedObjectName;
            public string SelectedLightId;
            public string ActionDescription;
            /// <summary>
            /// A numeric sequence stored with each snapshot alongside the document and timeline
            /// JSON.
            /// </summary>
            public long Sequence;
        }
    }
}
