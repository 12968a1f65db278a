// Stands in for the time-of-day sky library the game ships (global TOD_* types): the sky, its clock, atmosphere and fog
// scattering hold their values; nothing is drawn.
using UnityEngine;

public class TOD_Sky : MonoBehaviourSingleton<TOD_Sky>
{
    public TOD_AtmosphereParameters Atmosphere = new TOD_AtmosphereParameters();
    public TOD_FogParameters Fog = new TOD_FogParameters();
    public Color AmbientColor = new Color(0.3f, 0.3f, 0.35f, 1f);

    /// <summary>The sun/moon light the sky drives.</summary>
    public Light LightObject;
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
