// Stands in for the game's weather: the weather controller with its current weather curve and the debug values
// that override it, the wind directions, and the provider of the time-of-day sky. Only values are kept.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EFT.Weather
{
    /// <summary>The weather at the current moment.</summary>
    public class WeatherCurve
    {
        public float Cloudiness;
        public float Fog = 0.004f;
        public float Rain;
        public float LightningThunderProbability;
        public float Temperature = 20f;
        public Vector2 Wind = new Vector2(0f, 1f);
        public Vector2 TopWind = new Vector2(0f, 1f);
    }

    /// <summary>Weather values that replace the forecast while enabled.</summary>
    public class WeatherDebug
    {
        public enum Direction { Calm, North, NorthEast, East, SouthEast, South, SouthWest, West, NorthWest }

        public bool Enabled;
        public float CloudDensity;
        public float Fog;
        public float Rain;
        public float LightningThunderProbability;
        public float Temperature;
        public float WindMagnitude;
        public Direction WindDirection;
        public Vector2 TopWindDirection;
    }

    public static class WeatherNode
    {
        /// <summary>Index 0 is calm; 1..8 are the compass directions.</summary>
        public static readonly Vector2[] WindDirections =
        {
            Vector2.zero,
            new Vector2(0f, 1f), new Vector2(0.7071f, 0.7071f), new Vector2(1f, 0f), new Vector2(0.7071f, -0.7071f),
            new Vector2(0f, -1f), new Vector2(-0.7071f, -0.7071f), new Vector2(-1f, 0f), new Vector2(-0.7071f, 0.7071f)
        };
    }

    /// <summary>Drives the weather of a raid; the debug values win while enabled.</summary>
    public class WeatherController : MonoBehaviour
    {
        public static WeatherController Instance { get; private set; }

        public WeatherCurve WeatherCurve = new WeatherCurve();
        public WeatherDebug WeatherDebug = new WeatherDebug();

        public void Awake()
        {
            Instance = this;
        }

        /// <summary>Applies the debug values over the current weather.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (!WeatherDebug.Enabled)
                return;
            WeatherCurve.Cloudiness = WeatherDebug.CloudDensity;
            WeatherCurve.Fog = WeatherDebug.Fog;
            WeatherCurve.Rain = WeatherDebug.Rain;
            WeatherCurve.LightningThunderProbability = WeatherDebug.LightningThunderProbability;
            WeatherCurve.Temperature = WeatherDebug.Temperature;
            int index = (int)WeatherDebug.WindDirection;
            Vector2 direction = index >= 0 && index < WeatherNode.WindDirections.Length ? WeatherNode.WindDirections[index] : Vector2.zero;
            WeatherCurve.Wind = direction * WeatherDebug.WindMagnitude;
            WeatherCurve.TopWind = WeatherDebug.TopWindDirection;
        }

        public void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }

    /// <summary>The time-of-day sky as the game's weather code sees it.</summary>
    public interface ITODSky
    {
        TOD_AtmosphereParameters Atmosphere { get; }
        TOD_Time CurrentTime { get; }
    }

    /// <summary>Gives the weather code the sky of the scene, when there is one.</summary>
    public static class TODSkyProvider
    {
        private static ITODSky _instance;

        public static ITODSky Instance => _instance;
        public static bool IsAvailable => _instance != null;

        public static void Register(ITODSky sky)
        {
            _instance = sky;
        }
    }
}
