// Stands in for the game's hit-effects system (Systems.Effects.Effects): named effects by surface material; emitting one
// records it (what, where, how) instead of spawning particles and decals.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Comfort.Common;
using EFT;
using EFT.Ballistics;
using UnityEngine;

namespace Systems.Effects
{
    public class Effects : MonoBehaviour
    {
        public class Effect
        {
            public string Name;
            public MaterialType[] MaterialTypes = new MaterialType[0];
        }

        public struct Emitted
        {
            public string Name;
            public Vector3 Position;
            public Vector3 Normal;
            public float Volume;
            public bool WithDecal;
        }

        public Effect[] EffectsArray = new Effect[0];

        /// <summary>Every effect emitted so far, oldest first.</summary>
        public readonly List<Emitted> EmittedEffects = new List<Emitted>();

        private void Awake()
        {
            Singleton<Effects>.Create(this);
        }

        private void OnDestroy()
        {
            Singleton<Effects>.Release(this);
        }

        public Effect Get(MaterialType material) =>
            EffectsArray.FirstOrDefault(effect => effect != null && effect.MaterialTypes.Contains(material));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEffectEmit(Effect effect, Vector3 position, Vector3 normal, BallisticCollider hitCollider, bool withDecal,
            float volume, bool isKnife, bool isHitPointVisible, bool isGrenade, EPointOfView pov)
        {
            if (effect == null) return;
            EmittedEffects.Add(new Emitted { Name = effect.Name, Position = position, Normal = normal, Volume = volume, WithDecal = withDecal });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EmitGrenade(string ename, Vector3 position, Vector3 normal, float volume)
        {
            EmittedEffects.Add(new Emitted { Name = ename, Position = position, Normal = normal, Volume = volume });
        }

        public void EmitBloodOnEnvironment(Vector3 position, Vector3 normal)
        {
            EmittedEffects.Add(new Emitted { Name = "blood_environment", Position = position, Normal = normal, WithDecal = true });
        }
    }
}
