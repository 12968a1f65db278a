// Stands in for the game's global-namespace scene components (level settings, environment manager base, weapon
// prefabs, the audio hub).
using UnityEngine;

public class LevelSettings : MonoBehaviour
{
}

public class EnvironmentManagerBase : MonoBehaviour
{
}

public class WeaponPrefab : MonoBehaviour
{
}

/// <summary>The game's audio hub: the mixer every game sound is routed through.</summary>
public class BetterAudio : MonoBehaviour
{
    public UnityEngine.Audio.AudioMixer Master;

    private void Awake()
    {
        Comfort.Common.Singleton<BetterAudio>.Create(this);
    }

    private void OnDestroy()
    {
        Comfort.Common.Singleton<BetterAudio>.Release(this);
    }
}
