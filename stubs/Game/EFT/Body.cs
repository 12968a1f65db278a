// Stands in for the game's character body: the PlayerBody that is dressed from a customization and equipment
// (skins per body part, views of equipped slots, the body and hands skeletons) and the player's bones.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Diz.Binding;
using EFT.InventoryLogic;
using UnityEngine;

namespace EFT
{
    /// <summary>A skeleton: its bones by name.</summary>
    public class Skeleton
    {
        public readonly Dictionary<string, Transform> Bones = new Dictionary<string, Transform>();

        public Skeleton(Transform root)
        {
            if (root == null)
                return;
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
                Bones[bone.name] = bone;
        }
    }

    /// <summary>The skin of one body part and its renderers.</summary>
    public class LoddedSkin : MonoBehaviour
    {
        public MongoID Template;

        public IEnumerable<Renderer> GetRenderers() => GetComponentsInChildren<Renderer>(true);
    }

    public partial class PlayerBody : MonoBehaviour
    {
        /// <summary>The view of an equipped item in a slot.</summary>
        public class SlotView
        {
            public EquipmentSlot EquipmentSlot;
            public Item Item;
            public Renderer[] Renderers = new Renderer[0];
        }

        /// <summary>The slot views, in dressing order.</summary>
        public class SlotViewCollection
        {
            public readonly List<SlotView> _iteration = new List<SlotView>();
        }

        /// <summary>The equipment slots a body shows.</summary>
        public static readonly EquipmentSlot[] SlotNames =
        {
            EquipmentSlot.Headwear, EquipmentSlot.Earpiece, EquipmentSlot.FaceCover, EquipmentSlot.Eyewear, EquipmentSlot.ArmorVest,
            EquipmentSlot.TacticalVest, EquipmentSlot.Backpack, EquipmentSlot.ArmBand, EquipmentSlot.FirstPrimaryWeapon,
            EquipmentSlot.SecondPrimaryWeapon, EquipmentSlot.Holster, EquipmentSlot.Scabbard
        };

        public readonly Dictionary<EBodyModelPart, LoddedSkin> BodySkins = new Dictionary<EBodyModelPart, LoddedSkin>();
        public readonly SlotViewCollection SlotViews = new SlotViewCollection();
        public Skeleton SkeletonRootJoint;
        public Skeleton SkeletonHands;
        public BodyCustomization Customization;
        public InventoryEquipment Equipment;
        public EPlayerSide Side;
        public EPointOfView PointOfView = EPointOfView.ThirdPerson;
        public BindableState<Item> ItemInHands;

        // The bones each body part's skin is bound to, by the start of the name after "Base Human" and its side letter.
        private static readonly Dictionary<EBodyModelPart, string[]> PartBones = new Dictionary<EBodyModelPart, string[]>
        {
            { EBodyModelPart.Head, new[] { "Neck", "Head" } },
            { EBodyModelPart.Body, new[] { "Spine", "Ribcage", "Collarbone", "Upperarm", "Forearm" } },
            { EBodyModelPart.Hands, new[] { "Palm", "Digit" } },
            { EBodyModelPart.Feet, new[] { "Pelvis", "Thigh", "Calf", "Foot", "Toe" } }
        };

        /// <summary>Dresses the body from its customization: one skin per part, skinned to that part's bones.</summary>
        public Task Init(BodyCustomization customization, int layer, EPlayerSide side)
        {
            Customization = customization;
            Side = side;
            gameObject.layer = layer;
            foreach (LoddedSkin old in BodySkins.Values)
                if (old != null)
                    DestroyImmediate(old.gameObject);
            BodySkins.Clear();
            Transform[] skeleton = GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Base Human")).ToArray();
            if (customization != null)
            {
                foreach (KeyValuePair<EBodyModelPart, MongoID> part in customization)
                {
                    LoddedSkin skin = new GameObject(part.Key.ToString()).AddComponent<LoddedSkin>();
                    skin.transform.SetParent(transform, false);
                    skin.gameObject.layer = layer;
                    skin.Template = part.Value;
                    BodySkins[part.Key] = skin;
                    if (PartBones.TryGetValue(part.Key, out string[] endings))
                        Skin(skin, skeleton.Where(b => endings.Any(e => BonePart(b.name).StartsWith(e))).ToArray());
                }
            }
            SkeletonRootJoint = new Skeleton(transform);
            SkeletonHands = new Skeleton(transform);
            return Task.CompletedTask;
        }

        /// <summary>"Base HumanLPalm" gives "Palm", "Base HumanRibcage" gives "Ribcage".</summary>
        private static string BonePart(string bone)
        {
            string rest = bone.Substring("Base Human".Length);
            return rest.Length > 1 && (rest[0] == 'L' || rest[0] == 'R') && char.IsUpper(rest[1]) ? rest.Substring(1) : rest;
        }

        /// <summary>A skinned renderer over the bones: a vertex at each bone, bound in the pose the bones have now.</summary>
        private void Skin(LoddedSkin skin, Transform[] bones)
        {
            if (bones.Length == 0)
                return;
            Matrix4x4 bodyToWorld = transform.localToWorldMatrix;
            Mesh mesh = new Mesh { name = skin.name };
            mesh.vertices = bones.Select(b => transform.InverseTransformPoint(b.position)).ToArray();
            mesh.boneWeights = bones.Select((b, i) => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * bodyToWorld).ToArray();
            mesh.RecalculateBounds();
            SkinnedMeshRenderer renderer = skin.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            renderer.rootBone = bones[0];
        }

        /// <summary>Dresses the body and shows the equipped items and the item in hands.</summary>
        public async Task Init(BodyCustomization customization, InventoryEquipment equipment, BindableState<Item> itemInHands, int layer,
            EPlayerSide side, string profileId, object skinsProvider, bool isYourPlayer)
        {
            await Init(customization, layer, side);
            Equipment = equipment;
            ItemInHands = itemInHands;
            SlotViews._iteration.Clear();
            if (equipment == null)
                return;
            foreach (EquipmentSlot slot in SlotNames)
            {
                Item item = equipment.GetSlot(slot)?.ContainedItem;
                if (item != null)
                    SlotViews._iteration.Add(new SlotView { EquipmentSlot = slot, Item = item });
            }
        }

        public void Init(BodyCustomization customization, EPlayerSide side)
        {
            Init(customization, gameObject.layer, side);
        }

        /// <summary>Shows the renderers that belong to the point of view.</summary>
        public void UpdatePlayerRenders(EPointOfView pointOfView, EPlayerSide side)
        {
            PointOfView = pointOfView;
            Side = side;
            bool firstPerson = pointOfView == EPointOfView.FirstPerson;
            if (BodySkins.TryGetValue(EBodyModelPart.Head, out LoddedSkin head) && head != null)
                foreach (Renderer renderer in head.GetRenderers())
                    renderer.enabled = !firstPerson;
        }

        public void Dispose()
        {
            foreach (LoddedSkin skin in BodySkins.Values)
                if (skin != null)
                    Destroy(skin.gameObject);
            BodySkins.Clear();
            SlotViews._iteration.Clear();
        }
    }

    /// <summary>The bones of a player the game drives directly, and its playable animator.</summary>
    public class PlayerBones : MonoBehaviour
    {
        public FastAnimatorSystem.PlayableAnimator PlayableAnimator;
        public Transform Head;
        public Transform WeaponRoot;

        /// <summary>Finds the head and weapon root bones of the body's skeleton (the body itself when it has none).</summary>
        public void Build(PlayerBody body)
        {
            PlayableAnimator = body.gameObject.GetComponent<FastAnimatorSystem.PlayableAnimator>() ??
                body.gameObject.AddComponent<FastAnimatorSystem.PlayableAnimator>();
            Transform[] bones = body.GetComponentsInChildren<Transform>(true);
            Head = bones.FirstOrDefault(b => b.name == "Base HumanHead") ?? body.transform;
            WeaponRoot = bones.FirstOrDefault(b => b.name == "Weapon_root") ?? body.transform;
        }
    }
}
