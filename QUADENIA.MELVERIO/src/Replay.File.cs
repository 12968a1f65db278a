/*
 * Declares serializable snapshot structs for one bone's pose and for one sampled bot Animator
 * layer.
 */
using System;
using System.IO;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    [Serializable]
    public struct DemoBonePose
    {
        /// <summary>
        /// Each field is serialized under the short JSON key in its attribute. Renaming a field
        /// keeps the file format, but changing a key breaks it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("p")] public string Path;
        [Newtonsoft.Json.JsonProperty("x")] public DemoVector3 LocalPosition;
        [Newtonsoft.Json.JsonProperty("r")] public DemoQuaternion LocalRotation;
        [Newtonsoft.Json.JsonProperty("s")] public DemoVector3 LocalScale;
        [Newtonsoft.Json.JsonProperty("a")] public bool Active;
        /// <summary>
        /// These booleans are serialized as separate keys next to the values they name.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("hs")] public bool HasScale;
        [Newtonsoft.Json.JsonProperty("ha")] public bool HasActiveState;
        [Newtonsoft.Json.JsonProperty("wp")] public DemoVector3 WorldPosition;
        [Newtonsoft.Json.JsonProperty("wr")] public DemoQuaternion WorldRotation;
        [Newtonsoft.Json.JsonProperty("hw")] public bool HasWorldPose;
    }

    /// <summary>
    /// One sampled bot Animator layer, including its transition target.
    /// </summary>
    [Serializable]
    public struct DemoBotAnimationLayer
    {
        public int Layer;
        /// <summary>
        /// State and transition targets are stored as integer hashes, not as state names.
        /// </summary>
        public int StateHash;
        public int NextStateHash;
        public float NormalizedTime;
        public float NextNormalizedTime;
        /// <summary>
        /// NormalizedTime, NextNormalizedTime and Weight are kept as raw floats with no range
        /// checks here.
        /// </summary>
        public float Weight;
        public bool InTransition;
    }
}
