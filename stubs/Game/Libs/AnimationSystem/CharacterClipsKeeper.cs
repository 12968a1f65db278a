// Stands in for the game's animation library asset that keeps the character clips (AnimationSystem.RootMotionTable.
// CharacterClipsKeeper): sets of clips; a keeper loaded from a bundle here is blank and holds none.
using UnityEngine;

namespace AnimationSystem.RootMotionTable
{
    public class CharacterClipsKeeper : ScriptableObject
    {
        public CharacterClipSet[] Clips = new CharacterClipSet[0];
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
