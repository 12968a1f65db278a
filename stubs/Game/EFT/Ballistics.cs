// Stands in for the game's shots and hits: damage info, surface materials and ballistic colliders, shot results,
// grenades and throwables, breakable physics props, muzzle flash effects and the screen effects of a camera
// (flash, visor, thermal). Effects only keep their state: nothing is drawn.
using System;
using System.Runtime.CompilerServices;
using EFT;
using EFT.InventoryLogic;
using UnityEngine;

public enum MaterialType
{
    None, Asphalt, Body, Cardboard, Chainfence, Concrete, Fabric, GarbageMetal, GarbageObject, Glass, Grass, GenericSoft,
    Metal, MetalThin, MetalThick, Plastic, Soil, Stone, Tile, Water, Wood, WoodThick, WoodThin, Tyre, BodyArmor, Helmet
}

/// <summary>A surface that reacts to hits: its material decides the impact effect and sound.</summary>
public class BaseBallistic : MonoBehaviour
{
    public enum ESurfaceSound { NONE, ASPHALT, CONCRETE, DIRT, GLASS, GRASS, GRAVEL, METAL, MUD, PLASTIC, SAND, TILE, WATER, WOOD }

    public MaterialType TypeOfMaterial;
    public ESurfaceSound SurfaceSound;

    public void Associate(MaterialType material)
    {
        TypeOfMaterial = material;
        SurfaceSound = SoundOf(material);
    }

    public virtual ESurfaceSound GetSurfaceSound(Vector3 position) => SurfaceSound != ESurfaceSound.NONE ? SurfaceSound : SoundOf(TypeOfMaterial);

    private static ESurfaceSound SoundOf(MaterialType material)
    {
        switch (material)
        {
            case MaterialType.Asphalt: return ESurfaceSound.ASPHALT;
            case MaterialType.Concrete:
            case MaterialType.Stone: return ESurfaceSound.CONCRETE;
            case MaterialType.Metal:
            case MaterialType.MetalThin:
            case MaterialType.MetalThick:
            case MaterialType.GarbageMetal: return ESurfaceSound.METAL;
            case MaterialType.Glass: return ESurfaceSound.GLASS;
            case MaterialType.Grass: return ESurfaceSound.GRASS;
            case MaterialType.Soil: return ESurfaceSound.DIRT;
            case MaterialType.Tile: return ESurfaceSound.TILE;
            case MaterialType.Water: return ESurfaceSound.WATER;
            case MaterialType.Wood:
            case MaterialType.WoodThick:
            case MaterialType.WoodThin: return ESurfaceSound.WOOD;
            case MaterialType.Plastic: return ESurfaceSound.PLASTIC;
            default: return ESurfaceSound.NONE;
        }
    }
}

/// <summary>The result of a fired shot.</summary>
public class Shot
{
    public Weapon Weapon;
    public string PlayerProfileID;
    public Vector3 StartPosition;
    public Vector3 Direction;
    public Vector3 HitPoint;
    public MaterialType Material;
}

/// <summary>The muzzle flash and smoke of a weapon (nothing is drawn).</summary>
public class FirearmsEffects : MonoBehaviour
{
    public Transform WeaponTransform;
    public int FireEffectsStarted;
    public int LauncherEffectsStarted;

    public void Init(Transform weaponTransform)
    {
        WeaponTransform = weaponTransform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFireEffects(bool isVisible, float sqrCameraDistance)
    {
        FireEffectsStarted++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartLauncherEffects()
    {
        LauncherEffectsStarted++;
    }
}

/// <summary>A breakable prop: a solid object that swaps to fragments when hit.</summary>
public class SmallPhysicsObject : MonoBehaviour
{
    public GameObject SolidObject;
    public GameObject FragmentedObject;
    public Collider Collider;
    public Rigidbody[] Rigidbodies = new Rigidbody[0];
    public string ParticlesEffectName;
    public float OnBlowUpForceMultiplier = 1f;
    public bool IsBroken { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (Collider == null)
            Collider = GetComponent<Collider>();
    }

    /// <summary>Breaks the prop: the solid part goes, the fragments appear and are pushed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayCollision(Vector3 force, Vector3 position, float forceMagnitude)
    {
        IsBroken = true;
        if (SolidObject != null)
            SolidObject.SetActive(false);
        if (FragmentedObject != null)
            FragmentedObject.SetActive(true);
        foreach (Rigidbody body in Rigidbodies)
            if (body != null)
                body.AddForce(force, ForceMode.Impulse);
    }
}

/// <summary>The white-out of a flash grenade on a camera (nothing is drawn).</summary>
public class GrenadeFlashScreenEffect : MonoBehaviour
{
    private float _explosionTime = float.NegativeInfinity;
    public float Strength;
    public PrismEffects PrismEffects;
    public Material FlashMaterial;
    public Material WhiteBlack;
    public float Duration = 1f;

    public void Explode(float strength)
    {
        Strength = strength;
        _explosionTime = Time.time;
    }

    public bool Active => Time.time - _explosionTime < Duration * Mathf.Max(1f, Strength);
}

/// <summary>Scratches and cracks on a helmet visor (nothing is drawn).</summary>
public class VisorEffect : MonoBehaviour
{
    public bool Visible;
    public float Intensity { get; private set; }
    public int Scratches;
    public bool Broken;

    public void SetIntensity(float intensity)
    {
        Intensity = Mathf.Clamp01(intensity);
    }

    public void DrawScratches(int seed, int count)
    {
        Scratches += count;
    }

    public void BreakCompletely(int seed, bool withSound)
    {
        Broken = true;
    }

    public void Clear()
    {
        Scratches = 0;
        Broken = false;
    }
}

/// <summary>The thermal view of a camera, switched on and off over a short time (nothing is drawn).</summary>
public class ThermalVision : MonoBehaviour
{
    public class Utilities
    {
        public float Intensity = 1f;
    }

    public Utilities ThermalVisionUtilities = new Utilities();
    public bool On { get; private set; }
    private bool _switchTarget;
    private bool _switching;

    public void StartSwitch(bool on)
    {
        _switchTarget = on;
        _switching = true;
    }

    /// <summary>Finishes a started switch at once.</summary>
    public void FastForwardSwitch()
    {
        if (!_switching)
            return;
        On = _switchTarget;
        _switching = false;
    }

    private void Update()
    {
        FastForwardSwitch();
    }
}

namespace EFT
{
    [Flags]
    public enum EDamageType
    {
        Undefined = 1, Fall = 2, Bullet = 4, Explosion = 8, Barbed = 16, Melee = 32, Flame = 64, Dehydration = 128,
        Exhaustion = 256, Sniper = 512, Landmine = 1024, Medicine = 2048, GrenadeFragment = 4096, Blunt = 8192,
        LightBleeding = 16384, HeavyBleeding = 32768, RadExposure = 65536, Stimulator = 131072, Poison = 262144,
        LethalToxin = 524288, Btr = 1048576, Artillery = 2097152, Environment = 4194304, BulletDirect = 8388608
    }

    /// <summary>A thrown object flying under physics.</summary>
    public class Throwable : MonoBehaviour
    {
        public Vector3 Velocity;
        public bool Landed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            if (Landed)
                return;
            Velocity += Physics.gravity * Time.fixedDeltaTime;
            transform.position += Velocity * Time.fixedDeltaTime;
        }
    }

    /// <summary>A thrown grenade: it flies, bounces and blows up after its fuse.</summary>
    public class Grenade : Throwable
    {
        public string Id;
        public string ProfileId;
        public ThrowWeap WeaponSource;
        public string TemplateId => WeaponSource?.TemplateId;
        public byte CollisionNumber;
        public float FuseTime;
        public bool Exploded;
        private float _startTime;

        public event Action<Grenade> OnBlowUp;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(ThrowWeap weaponSource, string profileId, Vector3 position, Vector3 velocity, float fuseTime, string id)
        {
            WeaponSource = weaponSource;
            ProfileId = profileId;
            transform.position = position;
            Velocity = velocity;
            FuseTime = fuseTime;
            Id = id;
            _startTime = Time.time;
        }

        private void Update()
        {
            if (!Exploded && FuseTime > 0f && Time.time - _startTime >= FuseTime)
                InvokeBlowUpEvent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCollisionEnter(Collision collision)
        {
            if (CollisionNumber < byte.MaxValue)
                CollisionNumber++;
            Velocity *= 0.4f;
            if (Velocity.sqrMagnitude < 0.01f)
                Landed = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InvokeBlowUpEvent()
        {
            if (Exploded)
                return;
            Exploded = true;
            OnBlowUp?.Invoke(this);
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            Landed = true;
        }
    }
}

namespace EFT.Ballistics
{
    /// <summary>What hit a body part, with what, and how hard.</summary>
    public struct DamageInfo
    {
        public EDamageType DamageType;
        public float Damage;
        public IPlayerOwner Player;
        public Item Weapon;
        public Vector3 HitPoint;
        public Vector3 HitNormal;
        public Vector3 Direction;
    }

    /// <summary>A collider whose surface material the ballistics read.</summary>
    public class BallisticCollider : BaseBallistic
    {
    }
}
