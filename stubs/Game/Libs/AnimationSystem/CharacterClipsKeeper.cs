// Stands in for the game's animation library asset that keeps the character clips (AnimationSystem.RootMotionTable.
// CharacterClipsKeeper): sets of clips. The player's keeper holds one set of a few body clips over the player model's
// skeleton, each turning one bone by rotation curves.
using System.Linq;
using UnityEngine;

namespace AnimationSystem.RootMotionTable
{
    public class CharacterClipsKeeper : ScriptableObject
    {
        public CharacterClipSet[] Clips = new CharacterClipSet[0];

        /// <summary>The player animation bundle's keeper: a knee bend, an arm raise and a spine turn (paths from the PlayerBody).</summary>
        public static CharacterClipsKeeper Player()
        {
            const string pelvis = "Root_Joint/Base Human/Base HumanPelvis";
            const string spine = pelvis + "/Base HumanSpine1";
            CharacterClipsKeeper keeper = CreateInstance<CharacterClipsKeeper>();
            keeper.Clips = new[]
            {
                new CharacterClipSet
                {
                    clips = new[]
                    {
                        Clip("knee_bend", 1f, pelvis + "/Base HumanLThigh1/Base HumanLThigh2/Base HumanLCalf", Vector3.right, 90f),
                        Clip("arm_raise", 1.5f, spine + "/Base HumanSpine2/Base HumanSpine3/Base HumanRibcage/Base HumanLCollarbone/Base HumanLUpperarm", Vector3.forward, -80f),
                        Clip("spine_turn", 2f, spine, Vector3.up, 45f),
                    },
                },
            };
            return keeper;
        }

        // A clip that turns the bone about the axis from rest to the angle at its middle and back to rest at its end.
        private static CharacterClip Clip(string name, float length, string path, Vector3 axis, float angle)
        {
            AnimationClip clip = new AnimationClip { name = name, frameRate = 30f };
            Quaternion[] keys = { Quaternion.identity, Quaternion.AngleAxis(angle, axis), Quaternion.identity };
            for (int c = 0; c < 4; c++)
                clip.SetCurve(path, typeof(Transform), "localRotation." + "xyzw"[c], new AnimationCurve(keys.Select((q, i) => new Keyframe(i * length / 2f, q[c])).ToArray()));
            return new CharacterClip { clip = clip };
        }
    }

    public class CharacterClipSet
    {
        public CharacterClip[] clips = new CharacterClip[0];
    }

    public class CharacterClip
    {
        public AnimationClip clip;
    }
}
