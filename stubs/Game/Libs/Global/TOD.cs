// Stands in for the time-of-day sky library the game ships (global TOD_* types): the sky, its clock, atmosphere and fog
// scattering hold their values; nothing is drawn. A raid's sky runs on the raid clock and is handed to the weather code.
using EFT.Weather;
using UnityEngine;

public class TOD_Sky : MonoBehaviourSingleton<TOD_Sky>, ITODSky
{
    public TOD_AtmosphereParameters Atmosphere = new TOD_AtmosphereParameters();
    public TOD_FogParameters Fog = new TOD_FogParameters();
    public Color AmbientColor = new Color(0.3f, 0.3f, 0.35f, 1f);

    /// <summary>The sun/moon light the sky drives.</summary>
    public Light LightObject;

    TOD_AtmosphereParameters ITODSky.Atmosphere => Atmosphere;
    TOD_Time ITODSky.CurrentTime => GetComponent<TOD_Time>();

    /// <summary>Makes the sky of a raid under the world, its clock on the raid's game time, and registers it with the provider.</summary>
    internal static void CreateForRaid(EFT.GameWorld world)
    {
        var go = new GameObject("Sky");
        go.transform.SetParent(world.transform, false);
        go.AddComponent<TOD_Time>().GameDateTime = world.GameDateTime;
        var sky = go.AddComponent<TOD_Sky>();
        TODSkyProvider.Register(sky);
    }

    protected override void OnDestroy()
    {
        if (ReferenceEquals(TODSkyProvider.Instance, this))
            TODSkyProvider.Register(null);
        base.OnDestroy();
    }
}

public class TOD_AtmosphereParameters
{
    public float RayleighMultiplier = 1f;
    public float MieMultiplier = 1f;
    public float Brightness = 1f;
    public float Contrast = 1f;
    public float Directionality = 0.7f;
    public float ScatteringBrightness = 1f;
    public float Fogginess;
}

public class TOD_FogParameters
{
    public float HeightBias;
}

public class TOD_Time : MonoBehaviour
{
    public float DayLengthInMinutes = 30f;

    /// <summary>The game's date and time this clock shows.</summary>
    public EFT.GameDateTime GameDateTime;
}

public class TOD_Scattering : MonoBehaviour
{
    public float GlobalDensity = 0.001f;
}
