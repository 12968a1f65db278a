// Stands in for the game's player: the Player component with its body, bones, movement, hands (a firearm
// controller that fires shots), health and stamina, its profile, and the damage it takes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Comfort.Common;
using EFT.Ballistics;
using EFT.CameraControl;
using EFT.HealthSystem;
using EFT.InventoryLogic;
using UnityEngine;

namespace EFT
{
    public enum EPlayerSide { Usec = 1, Bear = 2, Savage = 4 }
    public enum EPointOfView { FirstPerson, ThirdPerson, FreeCamera }
    public enum EBodyPart { Head, Chest, Stomach, LeftArm, RightArm, LeftLeg, RightLeg, Common }
    public enum EBodyPartColliderType { None, Head, Chest, Stomach, LeftArm, RightArm, LeftLeg, RightLeg }
    public enum EPlayerState { None, Idle, Run, Sprint, Jump, Prone, Transition }
    public enum EPlayerPose { Stand, Duck, Prone }

    public interface IPlayer
    {
        string ProfileId { get; }
        Profile Profile { get; }
        bool IsAI { get; }
        bool IsYourPlayer { get; }
        Vector3 Position { get; }
    }

    /// <summary>Who caused damage.</summary>
    public interface IPlayerOwner
    {
        IPlayer iPlayer { get; }
    }

    /// <summary>What the AI knows about a player: whether a bot drives it.</summary>
    public class AIData
    {
        public BotOwner BotOwner;
        public bool IsAI => BotOwner != null;
    }

    /// <summary>The character's movement state.</summary>
    public class MovementContext
    {
        public EPlayerState CurrentState = EPlayerState.Idle;
        public bool IsSprintEnabled;

        public void EnableSprint(bool enable)
        {
            IsSprintEnabled = enable;
            CurrentState = enable ? EPlayerState.Sprint : EPlayerState.Idle;
        }
    }

    /// <summary>What the character holds in its hands.</summary>
    public abstract class AbstractHandsController : MonoBehaviour
    {
        public Item Item;
        public bool IsAiming;
        public GameObject ControllerGameObject => gameObject;
    }

    public partial class Player : MonoBehaviour, IPlayer, IPlayerOwner
    {
        public Profile Profile { get; set; }
        public string ProfileId => Profile?.Id;
        public EPlayerSide Side => Profile?.Side ?? EPlayerSide.Savage;
        public bool IsYourPlayer { get; set; }
        public AIData AIData = new AIData();
        public bool IsAI => AIData?.IsAI ?? false;
        public IPlayer iPlayer => this;

        public ActiveHealthController ActiveHealthController;
        public ActiveHealthController HealthController => ActiveHealthController;
        public Physical Physical = new Physical();
        public AbstractHandsController HandsController;
        public MovementContext MovementContext = new MovementContext();
        public PlayerBody PlayerBody;
        public PlayerBones PlayerBones;
        public IAnimator BodyAnimatorCommon;
        public IAnimator ArmsAnimatorCommon;
        public IAnimator UnderbarrelWeaponArmsAnimator;
        public EPointOfView PointOfView = EPointOfView.ThirdPerson;
        public Vector2 InputDirection;
        public Vector3 HeadRotation;
        public float PoseLevel = 1f;
        public EPlayerPose Pose = EPlayerPose.Stand;
        public float Speed = 1f;
        public Vector3 Velocity;
        public bool IsVisible { [MethodImpl(MethodImplOptions.NoInlining)] get; set; } = true;
        public float DistanceToCamera;

        public Transform Transform => transform;
        public Vector3 Position => transform.position;
        public Vector3 LookDirection => transform.forward;
        public EPlayerState CurrentStateName => MovementContext?.CurrentState ?? EPlayerState.None;
        public bool IsSprintEnabled => MovementContext?.IsSprintEnabled ?? false;
        public bool IsInPronePose => Pose == EPlayerPose.Prone;

        /// <summary>Builds a player object from the player model: body dressed from the profile, bones, health, hands with a weapon.</summary>
        public static Player Create(Profile profile, Vector3 position, Quaternion rotation, bool isYourPlayer)
        {
            GameObject root = PlayerModel.Create(isYourPlayer ? "PlayerSuperior" : "Bot");
            root.transform.SetPositionAndRotation(position, rotation);
            Player player = root.AddComponent<Player>();
            player.Profile = profile;
            player.IsYourPlayer = isYourPlayer;
            player.PlayerBody = root.GetComponentInChildren<PlayerBody>(true);
            player.PlayerBody.Init(profile?.Customization, profile?.Side ?? EPlayerSide.Savage);
            player.PlayerBones = player.PlayerBody.GetComponent<PlayerBones>();
            player.ActiveHealthController = new PlayerHealthController(player);
            FirearmController hands = new GameObject("Hands").AddComponent<FirearmController>();
            hands.transform.SetParent(root.transform, false);
            hands.Setup(player, profile?.Inventory?.Equipment?.FirstWeapon() ?? Weapon.CreateDefault());
            player.HandsController = hands;
            return player;
        }

        /// <summary>Damage from a hit: the health controller takes it on the body part.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDamageInfo(DamageInfo damageInfo, EBodyPart bodyPartType, EBodyPartColliderType colliderType, float absorbed)
        {
            if (ActiveHealthController == null || !ActiveHealthController.IsAlive)
                return;
            ActiveHealthController.ApplyDamage(bodyPartType, Mathf.Max(0f, damageInfo.Damage - absorbed), damageInfo);
        }

        public void Move(Vector2 direction)
        {
            InputDirection = direction;
            Vector3 step = transform.rotation * new Vector3(direction.x, 0f, direction.y) * Speed * Time.deltaTime;
            Velocity = Time.deltaTime > 0f ? step / Time.deltaTime : Vector3.zero;
            transform.position += step;
        }

        public void Update()
        {
            BodyUpdate();
            VisualPass();
            Physical?.Update(Time.deltaTime);
            ActiveHealthController?.ManualUpdate(Time.deltaTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BodyUpdate()
        {
            if (PlayerBody != null)
                PlayerBody.transform.localPosition = Vector3.zero;
        }

        /// <summary>Decides whether the body is drawn this frame from the camera distance and visibility.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void VisualPass()
        {
            CameraManager manager = CameraManager.Instance;
            if (manager == null)
                return;
            DistanceToCamera = manager.Distance(transform.position);
            if (PlayerBody != null)
                PlayerBody.gameObject.SetActive(IsVisible || DistanceToCamera < 1f);
        }

        public void OnDestroy()
        {
            Singleton<GameWorld>.Instance?.UnregisterPlayer(this);
        }

        /// <summary>The hands of a character holding a firearm: the trigger fires shots.</summary>
        public class FirearmController : AbstractHandsController
        {
            public Player Player;
            public Weapon Weapon => Item as Weapon;
            public bool IsTriggerPressed { get; private set; }

            public void Setup(Player player, Weapon weapon)
            {
                Player = player;
                Item = weapon;
            }

            /// <summary>Pressing the trigger fires one shot while a cartridge and no malfunction are there.</summary>
            public void SetTriggerPressed(bool pressed)
            {
                bool wasPressed = IsTriggerPressed;
                IsTriggerPressed = pressed;
                if (pressed && !wasPressed)
                    new FireOperationBase(this).Fire();
            }

            public Weapon.EMalfunctionState GetMalfunctionState()
            {
                return Weapon?.MalfState?.State ?? Weapon.EMalfunctionState.None;
            }

            /// <summary>An operation of the firearm hands.</summary>
            public abstract class FirearmOperation
            {
                protected readonly FirearmController Controller;

                protected FirearmOperation(FirearmController controller)
                {
                    Controller = controller;
                }

                public Player Player => Controller?.Player;
                public Weapon Weapon => Controller?.Weapon;
            }

            /// <summary>One shot: a cartridge leaves the magazine, the weapon wears and the world gets the shot.</summary>
            public class FireOperationBase : FirearmOperation
            {
                public FireOperationBase(FirearmController controller) : base(controller)
                {
                }

                public bool Fire()
                {
                    Weapon weapon = Weapon;
                    if (weapon == null || Controller.GetMalfunctionState() != Weapon.EMalfunctionState.None)
                        return false;
                    if (!ProcessInventoryOperationsForSingleShot())
                        return false;
                    weapon.OnShot();
                    Transform muzzle = Controller.transform;
                    Singleton<GameWorld>.Instance?.ShotDelegate(new Shot
                    {
                        Weapon = weapon,
                        PlayerProfileID = Player?.ProfileId,
                        StartPosition = muzzle.position,
                        Direction = muzzle.forward
                    });
                    return true;
                }

                /// <summary>Takes one cartridge from the current magazine; false when it is empty.</summary>
                [MethodImpl(MethodImplOptions.NoInlining)]
                public bool ProcessInventoryOperationsForSingleShot()
                {
                    MagazineItemClass magazine = Weapon?.GetCurrentMagazine();
                    return magazine != null && magazine.TakeCartridge();
                }
            }
        }
    }

    /// <summary>The local player's input owner.</summary>
    public class GamePlayerOwner : MonoBehaviour
    {
        public Player Player;
    }
}
