/*
 * Declares the easing, event kind and track kind enums used by replay documents.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public enum DemoEase
    {
        /// <summary>
        /// Values count up from 0 in declaration order, so reordering members changes any stored
        /// number.
        /// </summary>
        Linear, SmoothStep, EaseIn, EaseOut, EaseInOut, Hold, CustomBezier
    }

    public enum DemoEventKind
    {
        Spawn, Death, WeaponChanged, Shot, Marker, Audio, Effect, MuzzleFlash
    }

    public enum DemoTrackKind
    {
        Raid, Camera, Weather, PostProcessing, WorldObject, CameraRig, ActorPose, ObjectSpeed
    }
}
