/*
 * Strips one imported model, identified by its id, out of a world-edit document and out of its
 * serialized authoring history. The constructor gathers every object edit tagged with that id
 * across all given documents and copies the current lights into a list. Prune seeds a deletion
 * plan with those objects and with pose actors whose appearance reads back as this model, then
 * expands the plan over the history. It then removes the matching objects and planned lights from
 * the document and rewrites the history without the tracks and actors the plan names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Comfort.Common;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    internal sealed class ImportedModelHistoryRemoval
    {
        private readonly string _id;
        private readonly List<SPTVFXWorldObjectEdit> _objects;
        private readonly List<SPTVFXWorldLightEdit> _lights;
        internal readonly HashSet<string> ObjectKeys;

        internal ImportedModelHistoryRemoval(string id, IEnumerable<SPTVFXWorldEditDocument> documents,
            IEnumerable<SPTVFXWorldLightEdit> currentLights) {
            _id = id;
            _objects = documents.SelectMany(d => d.Objects).Where(o => o.ImportedModelId == id).ToList();
            // Target keys of the gathered objects, compared ordinally; Prune uses them to drop
            // world-object and speed tracks that do not target a light.
            ObjectKeys = new HashSet<string>(_objects.Select(o => o.TargetKey), StringComparer.Ordinal);
            _lights = currentLights.ToList();
        }

        internal string Prune(SPTVFXWorldEditDocument document, string json, out Dictionary<int, int> trackIndices) {
            DemoAuthoringHistory history = string.IsNullOrEmpty(json) ? null : PoseActorData.ReadHistory(json);
            AttachmentDeletionPlan plan = new AttachmentDeletionPlan();
            foreach (SPTVFXWorldObjectEdit obj in _objects)
                plan.AddObject(obj.TargetKey, obj.TargetPath);
            foreach (DemoPoseActor actor in history?.PoseActors ?? new List<DemoPoseActor>())
                if (ModelActorData.IsModel(actor.Appearance) && ImportedActorData.Read(actor.Appearance) == _id)
                    plan.Actors.Add(actor.Id);
            // When no document is given, the lights captured at construction stand in for the
            // document's lights during expansion.
            plan.Expand(history?.PoseActors ?? new List<DemoPoseActor>(), history?.Tracks ?? new List<DemoTimelineTrack>(), document?.Lights ?? _lights);
            document?.Objects.RemoveAll(o => o.ImportedModelId == _id);
            document?.Lights.RemoveAll(l => plan.Lights.Contains(l.Id));
            trackIndices = new Dictionary<int, int>();
            // With no history or no track list, the json comes back unchanged and trackIndices
            // stays empty.
            if (history?.Tracks == null) return json;
            List<DemoTimelineTrack> tracks = new List<DemoTimelineTrack>();
            for (int i = 0; i < history.Tracks.Count; i++) {
                DemoTimelineTrack track = history.Tracks[i];
                bool obsolete = (track.Kind == DemoTrackKind.ActorPose && plan.Actors.Contains(track.TargetKey))
                    || ((track.Kind == DemoTrackKind.WorldObject || track.Kind == DemoTrackKind.ObjectSpeed)
                        && (track.TargetIsLight ? plan.Lights.Contains(track.TargetKey) : ObjectKeys.Contains(track.TargetKey)));
                if (!obsolete) {
                    // Maps each kept track's old index to its new one; dropping track 1 of three
                    // gives {0:0, 2:1}.
                    trackIndices[i] = tracks.Count;
                    tracks.Add(track);
                }
            }
            history.PoseActors?.RemoveAll(a => plan.Actors.Contains(a.Id));
            return PoseActorData.SerializeHistory(tracks, history.PoseActors);
        }
    }
}
