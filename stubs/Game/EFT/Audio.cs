// Stands in for the game's sound sources: the two-clip BetterSource, the weapon report SuperSource and the samples
// played on it, and the manager that keeps the audio listener on the active camera. No sound is played: the clips,
// volumes and positions are kept.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EFT
{
    /// <summary>A sound source that blends two clips.</summary>
    public class BetterSource : MonoBehaviour
    {
        public AudioSource source1;
        public AudioSource source2;
        public float BaseVolume = 1f;
        public float MaxDistance = 60f;
        public bool Loop;
        public AudioClip Clip1 { get; private set; }
        public AudioClip Clip2 { get; private set; }
        public float Balance { get; private set; }
        public float Volume { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(AudioClip clip1, AudioClip clip2, float balance, float volume = 1f, bool forceStereo = false, bool oneShot = true)
        {
            Clip1 = clip1;
            Clip2 = clip2;
            Balance = balance;
            Volume = volume;
            if (source1 != null)
            {
                source1.clip = clip1;
                source1.volume = BaseVolume * volume * balance;
                source1.loop = Loop;
            }
            if (source2 != null)
            {
                source2.clip = clip2;
                source2.volume = BaseVolume * volume * (1f - balance);
                source2.loop = Loop;
            }
        }
    }

    /// <summary>The source weapon reports are played on.</summary>
    public class SuperSource : MonoBehaviour
    {
        public AudioSource source1;
        public float MaxDistance = 1000f;
        public SuperAudioSample LastSample { get; private set; }

        internal void Played(SuperAudioSample sample) => LastSample = sample;
    }

    /// <summary>A weapon report: two layered clips with balance, volume, pitch and a scheduled start.</summary>
    public class SuperAudioSample
    {
        public AudioClip Clip1;
        public AudioClip Clip2;
        public float Balance = 0.5f;
        public float Volume = 1f;
        public float Pitch = 1f;
        public double Start;
        public double End;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOn(SuperSource source)
        {
            if (source == null)
                return;
            if (source.source1 != null)
            {
                source.source1.clip = Clip1;
                source.source1.volume = Volume;
                source.source1.pitch = Pitch;
            }
            source.Played(this);
        }
    }

    /// <summary>Keeps the audio listener on the transform it follows.</summary>
    public class AudioListenerConsistencyManager : MonoBehaviour
    {
        private Transform _target;

        public void Follow(Transform target)
        {
            _target = target;
        }

        public void Update()
        {
            if (_target != null)
                transform.SetPositionAndRotation(_target.position, _target.rotation);
        }
    }
}
