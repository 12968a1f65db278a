// Stands in for smaller game pieces the plug-in reaches: the item object pool (ObjectsFactory), weapon and grenade
// prefab parts (muzzle lights, flares, tactical devices, lasers, sound players), helmet face shields, loose loot and
// exfiltration points, lamp groups, the player camera, the environment manager, animator parameter hashes, the
// localisation lookup and the game's JSON serializer settings.
using System;
using System.Collections.Generic;
using EFT.InventoryLogic;
using Newtonsoft.Json;
using UnityEngine;

namespace EFT
{
    /// <summary>Settings of the item object pools.</summary>
    public class ObjectsFactoryConfig
    {
        public int PlayersPoolSize = 16;
        public int WeaponsPoolSize = 32;
        public int MagsPoolSize = 32;
        public int AmmoPoolSize = 128;
        public int ItemsPoolSize = 256;
    }

    /// <summary>Makes the scene objects of items (a blank object named after the item: no art is loaded).</summary>
    public class ObjectsFactory
    {
        public enum PoolsCategory { Raid, Hideout, Menu }

        public class Pools
        {
            public ObjectsFactoryConfig Config = new ObjectsFactoryConfig();
            public readonly Dictionary<string, List<GameObject>> PoolsDictionary = new Dictionary<string, List<GameObject>>();
        }

        private readonly Dictionary<PoolsCategory, Pools> _pools = new Dictionary<PoolsCategory, Pools>();

        public Pools GetPools(PoolsCategory category)
        {
            if (!_pools.TryGetValue(category, out Pools pools))
                _pools[category] = pools = new Pools();
            return pools;
        }

        public GameObject CreateItem(Item item, bool isAnimated)
        {
            if (item == null)
                return null;
            GameObject root = new GameObject(item.ShortName ?? item.TemplateId ?? "item");
            if (item is Weapon)
                root.AddComponent<WeaponPrefab>();
            if (item is ThrowWeap)
                root.AddComponent<GrenadePrefab>();
            Pools pools = GetPools(PoolsCategory.Raid);
            string key = item.TemplateId ?? string.Empty;
            if (!pools.PoolsDictionary.TryGetValue(key, out List<GameObject> pool))
                pools.PoolsDictionary[key] = pool = new List<GameObject>();
            pool.Add(root);
            return root;
        }
    }

    /// <summary>The grenade part of a throwable's prefab.</summary>
    public class GrenadePrefab : MonoBehaviour
    {
    }

    /// <summary>The lights a muzzle flash switches on.</summary>
    public class MuzzleLight : MonoBehaviour
    {
        public Light[] Lights = new Light[0];
    }

    /// <summary>Lens flares of lights on a weapon or a map.</summary>
    public class MultiFlare : MonoBehaviour
    {
        public class FlareLight : MonoBehaviour
        {
            public Light Light;
        }
    }

    /// <summary>A flashlight/laser device mounted on a weapon.</summary>
    public class TacticalComboVisualController : MonoBehaviour
    {
        public bool IsOn;
    }

    /// <summary>The beam of a laser device.</summary>
    public class LaserBeam : MonoBehaviour
    {
    }

    /// <summary>A set of sound clips one of which plays at random.</summary>
    public class SoundBank
    {
        public AudioClip[] Clips = new AudioClip[0];

        public AudioClip PickSingleClip()
        {
            return Clips.Length == 0 ? null : Clips[UnityEngine.Random.Range(0, Clips.Length)];
        }
    }

    /// <summary>Plays a weapon's report sounds (nothing is played).</summary>
    public class WeaponSoundPlayer : MonoBehaviour
    {
        public SoundBank Body = new SoundBank();
    }

    /// <summary>The camera of a player's eyes.</summary>
    public class PlayerCameraController : MonoBehaviour
    {
        public UnityEngine.Camera Camera;
    }

    /// <summary>Names of the character animator's parameters, as hashes.</summary>
    public static class PlayerAnimator
    {
        public static readonly int POSE_LEVEL_PARAM_HASH = Animator.StringToHash("PoseLevel");
        public static readonly int SPEED_PARAM_HASH = Animator.StringToHash("Speed");
        public static readonly int DIRECTION_X_PARAM_HASH = Animator.StringToHash("DirectionX");
        public static readonly int DIRECTION_Y_PARAM_HASH = Animator.StringToHash("DirectionY");
        public static readonly int SPRINT_SPEED_PARAM_HASH = Animator.StringToHash("SprintSpeed");
        public static readonly int SIDESTEP_FLOAT_HASH = Animator.StringToHash("SideStep");
        public static readonly int SIDEBACK_SPEED_PARAMETR_HASH = Animator.StringToHash("SideBackSpeed");
        public static readonly int FLOAT_ABSOLUTE_FORWARD_VELOCITY = Animator.StringToHash("AbsoluteForwardVelocity");
        public static readonly int SPRINT_PARAM_HASH = Animator.StringToHash("Sprint");
        public static readonly int PRONE_PARAM_HASH = Animator.StringToHash("Prone");
        public static readonly int BOOL_IS_GROUNDED = Animator.StringToHash("IsGrounded");
        public static readonly int THIRDPERSON_FLOAT_HASH = Animator.StringToHash("ThirdPersonFloat");
        public static readonly int THIRDPERSON_HASH = Animator.StringToHash("ThirdPerson");
    }

    /// <summary>Looks up the game's texts by key.</summary>
    public static class LocalizationExtensions
    {
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        /// <summary>The text for the key, or the key itself when there is none.</summary>
        public static string Localized(this string key)
        {
            return key != null && Texts.TryGetValue(key, out string text) ? text : key;
        }
    }

    /// <summary>Finds the components of a type in every loaded scene, inactive ones too.</summary>
    public static class FindObjectsProxy
    {
        public static List<T> FindAllObjectsOfTypeOnLoadedScenes<T>() where T : Component
        {
            return new List<T>(UnityEngine.Object.FindObjectsOfType<T>(true));
        }
    }

    /// <summary>Bundle keys of assets every raid loads.</summary>
    public static class InGameBundles
    {
        public const string PLAYER_ANIMATION_CLIPS_KEEPER = "assets/content/characters/character/animations/character_clips_keeper.bundle";
    }

    /// <summary>The game's garbage collector heap settings.</summary>
    public static class InGameMemoryManagement
    {
        public sealed class MemorySettings
        {
            public bool HeapPreAllocationEnabled;
            public int HeapPreAllocationMB = 512;
        }

        public static readonly MemorySettings Settings = new MemorySettings();
    }

    public static class EftJsonConverters
    {
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
    }
}

namespace EFT.Visual
{
    /// <summary>A helmet's face shield that swings on its hinge.</summary>
    public class HelmetDress : MonoBehaviour
    {
        public Transform HingeTransform;
        public Quaternion OnRotation = Quaternion.identity;
        public Quaternion OffRotation = Quaternion.Euler(-80f, 0f, 0f);
        public Behaviour Filter;
    }
}

namespace EFT.Interactive
{
    /// <summary>An item lying in the world.</summary>
    public class LootItem : MonoBehaviour
    {
        public Item Item;
    }

    public enum EExfiltrationStatus { NotPresent = 1, UncompleteRequirements, Countdown, RegularMode, Pending, AwaitsManualActivation, Hidden }

    public class ExitTriggerSettings
    {
        public string Name;
        public float ExfiltrationTime = 8f;
    }

    /// <summary>A place where players leave the raid.</summary>
    public class ExfiltrationPoint : MonoBehaviour
    {
        public ExitTriggerSettings Settings = new ExitTriggerSettings();
        public EExfiltrationStatus Status = EExfiltrationStatus.RegularMode;
    }

    /// <summary>A group of lamps switched by one controller.</summary>
    public class ControlledLampGroup : LampController
    {
        public MeshRenderer[] _meshRenderers = new MeshRenderer[0];
        public Light[] _lights = new Light[0];
        public BaseLight[] _baseLights = new BaseLight[0];
    }
}

namespace EFT.EnvironmentEffect
{
    /// <summary>Switches the environment (indoor/outdoor) effects of a map.</summary>
    public class EnvironmentManager : EnvironmentManagerBase
    {
    }
}

namespace EFT.InventoryLogic
{
    /// <summary>A throwable weapon (grenade): its fuse and explosion.</summary>
    public class ThrowWeap : Item
    {
        public ThrowWeap(string id, ItemTemplate template) : base(id, template)
        {
        }

        public string ExplosionEffectType = "Grenade_new";
        public float GetExplDelay = 3.5f;
    }
}
