// Stands in for the game's interactive world objects (doors, switches, gates, lamps) and its culling volumes that
// switch renderers and colliders on while a player is inside them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EFT.Interactive;
using UnityEngine;

namespace EFT.Interactive
{
    public enum EDoorState { None = 0, Locked = 1, Shut = 2, Open = 4, Interacting = 8, Breaching = 16 }

    /// <summary>An object of the map a player can interact with.</summary>
    public class WorldInteractiveObject : MonoBehaviour
    {
        public string Id;
        public EDoorState DoorState = EDoorState.Shut;
        public float OpenAngle = 90f;
        public float CloseAngle;
        private float _currentAngle;

        /// <summary>The door leaf's opening angle; setting it turns the leaf.</summary>
        public float CurrentAngle
        {
            get => _currentAngle;
            set
            {
                _currentAngle = value;
                transform.localRotation = Quaternion.Euler(0f, value, 0f);
            }
        }
    }

    public class Door : WorldInteractiveObject { }
    public class SlidingDoor : Door { }
    public class KeycardDoor : Door { }
    public class BufferGates : Door { }
    public class DoorSwitch : global::Switch { }
    public class BufferGateSwitcher : global::Switch { }

    /// <summary>The sound settings of an interactive object (named by the plug-in, no members used).</summary>
    public class Audio
    {
    }

    /// <summary>A group of lights switched together.</summary>
    public class LampController : MonoBehaviour
    {
        public Light[] Lights = new Light[0];
        public BaseLight[] AreaAndTubeLights = new BaseLight[0];
        public AdvancedLight[] CustomLights = new AdvancedLight[0];
        public bool Enabled = true;

        public void Switch(bool on)
        {
            Enabled = on;
            foreach (Light light in Lights)
                if (light != null)
                    light.enabled = on;
            foreach (BaseLight light in AreaAndTubeLights)
                if (light != null)
                    light.enabled = on;
            foreach (AdvancedLight light in CustomLights)
                if (light != null)
                    light.enabled = on;
        }
    }

    /// <summary>A collider that reports the players entering a culling volume.</summary>
    public class ColliderReporter : MonoBehaviour
    {
        public Collider Collider;
    }
}

/// <summary>A switch of the map (a lever or button).</summary>
public class Switch : WorldInteractiveObject
{
}

/// <summary>A volume that enables its components while a player is inside its colliders.</summary>
public class DisablerCullingObjectBase : MonoBehaviour
{
    public List<Collider> _colliders = new List<Collider>();
    public List<Collider> _inverseColliders = new List<Collider>();
    protected List<ColliderReporter> _enteredColliders = new List<ColliderReporter>();
    protected bool _componentsEnabled = true;

    public virtual bool HasEntered
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _enteredColliders.Count > 0;
    }

    public void Enter(ColliderReporter reporter)
    {
        if (!_enteredColliders.Contains(reporter))
            _enteredColliders.Add(reporter);
    }

    public void Exit(ColliderReporter reporter)
    {
        _enteredColliders.Remove(reporter);
    }

    public virtual void UpdateComponentsStatusOnUpdate()
    {
        _componentsEnabled = HasEntered;
    }

    public virtual void ManualUpdate(float deltaTime)
    {
        UpdateComponentsStatusOnUpdate();
    }
}

/// <summary>Switches its components (renderers, colliders, lights) with the occupancy of its volume.</summary>
public class DisablerCullingObject : DisablerCullingObjectBase
{
    public List<Component> ComponentsToTurnOff = new List<Component>();
    private bool _locked;
    private bool _forceEnabled;

    public override void UpdateComponentsStatusOnUpdate()
    {
        if (_locked)
            return;
        SetComponentsEnabled(_forceEnabled || HasEntered);
    }

    /// <summary>Switches the components; on only while forced, or asked and occupied (a volume without colliders always is).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetComponentsEnabled(bool isEnabled)
    {
        bool enable = _forceEnabled || (isEnabled && (_colliders.Count == 0 || _enteredColliders.Count > 0));
        _componentsEnabled = enable;
        foreach (Component component in ComponentsToTurnOff)
            if (component != null)
                component.SetEnabledUniversal(enable);
    }

    public void ForceEnable(bool force)
    {
        _forceEnabled = force;
        if (force)
            SetComponentsEnabled(true);
    }

    /// <summary>Holds the current state; unlocking ends a forced state, so the next update follows the occupancy again.</summary>
    public void LockState(bool locked)
    {
        _locked = locked;
        if (!locked)
            _forceEnabled = false;
    }

    public void ForceUpdate()
    {
        UpdateComponentsStatusOnUpdate();
    }
}

/// <summary>Switches a terrain's drawing with the occupancy of its volume.</summary>
public class DisablerTerrainCullingObject : DisablerCullingObjectBase
{
    public List<Component> TerrainComponents = new List<Component>();

    public void SetComponentsEnabled(bool isEnabled)
    {
        _componentsEnabled = isEnabled;
        foreach (Component component in TerrainComponents)
            if (component != null)
                component.SetEnabledUniversal(isEnabled);
    }

    public override void UpdateComponentsStatusOnUpdate()
    {
        SetComponentsEnabled(HasEntered);
    }
}

/// <summary>Swaps two object sets depending on whether a player is near or inside it.</summary>
public class SwitcherCullingObject : DisablerCullingObjectBase
{
    public float _firstCheckRadius = 50f;

    public override bool HasEntered
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _enteredColliders.Count > 0;
    }
}

/// <summary>Turns any component on or off: renderers, colliders, behaviours.</summary>
public static class ComponentExtensions
{
    /// <summary>Returns whether the component was enabled before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetEnabledUniversal(this Component component, bool isEnabled)
    {
        switch (component)
        {
            case Renderer renderer:
                bool rendererWas = renderer.enabled;
                renderer.enabled = isEnabled;
                return rendererWas;
            case Collider collider:
                bool colliderWas = collider.enabled;
                collider.enabled = isEnabled;
                return colliderWas;
            case Behaviour behaviour:
                bool behaviourWas = behaviour.enabled;
                behaviour.enabled = isEnabled;
                return behaviourWas;
            default:
                return false;
        }
    }
}
