/*
 * Picks the mixer group for vehicle audio: the VehicleOut group at its nested path, else
 * CommonSounds, else null when the mixer is missing or neither group is found.
 */
using System;
using System.Linq;
using AnimationSystem.Types;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using SPT.Reflection.Patching;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    internal static class VehicleAudioRouting
    {
        internal static AudioMixerGroup Resolve(AudioMixer master)
        {
            if (master == null) return null;
            // FindMatchingGroups can return several groups for a path, so the name filter picks
            // the group with that exact name.
            var ordinary = master.FindMatchingGroups("Main/Environment/TechnicalSounds/Vehicles/VehicleOut")
                .FirstOrDefault(group => group.name == "VehicleOut");
            return ordinary ?? master.FindMatchingGroups("Main/Environment/CommonSounds")
                .FirstOrDefault(group => group.name == "CommonSounds");
        }
    }
}
