// Stands in for the light components the game ships beside the engine's Light (global BaseLight, AreaLight, TubeLight,
// AdvancedLight, AmbientLight): they hold their colour, intensity and shape values; nothing is lit.
using UnityEngine;

public class BaseLight : MonoBehaviour
{
    public float m_Intensity = 1f;
    public Color m_Color = Color.white;
}

public class AreaLight : BaseLight
{
    public float m_Angle = 90f;
    public float depth = 5f;
}

public class TubeLight : BaseLight
{
    public float m_Range = 10f;
}

public class AdvancedLight : MonoBehaviour
{
    public LightType LightType = LightType.Point;

    /// <summary>HDR colour: intensity is folded into it.</summary>
    public Color Color = Color.white;
    public float Radius = 10f;

    /// <summary>Where the light is emitted from, when it differs from the component's transform.</summary>
    public Transform LightPosition;
}

public class AmbientLight : MonoBehaviour
{
}
