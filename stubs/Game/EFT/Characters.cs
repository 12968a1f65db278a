// Stands in for the game's character content: the player model of the base player bundle (a PlayerBody over the humanoid
// skeleton, named as the plug-in's pose, seat, bone-camera and animator lookups find bones) and the clothing templates of the
// game's customization data, with the outfit each side starts in. Plain objects: nothing is drawn or loaded from disk.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EFT
{
    /// <summary>The player model every character is built from.</summary>
    public static class PlayerModel
    {
        /// <summary>The bundle that holds the player model.</summary>
        public const string BaseBundle = "assets/content/characters/player/player_base.bundle";

        // Each bone: name, parent, position relative to the parent (metres; the model faces +Z, its left is -X).
        private static readonly (string Name, string Parent, Vector3 Position)[] Bones = Skeleton();

        private static (string, string, Vector3)[] Skeleton()
        {
            var bones = new List<(string, string, Vector3)>
            {
                ("Root_Joint", null, Vector3.zero),
                ("Base Human", "Root_Joint", Vector3.zero),
                ("Base HumanPelvis", "Base Human", new Vector3(0f, 0.95f, 0f)),
                ("Base HumanSpine1", "Base HumanPelvis", new Vector3(0f, 0.1f, 0f)),
                ("Base HumanSpine2", "Base HumanSpine1", new Vector3(0f, 0.12f, 0f)),
                ("Base HumanSpine3", "Base HumanSpine2", new Vector3(0f, 0.12f, 0f)),
                ("Base HumanRibcage", "Base HumanSpine3", new Vector3(0f, 0.1f, 0f)),
                ("Base HumanNeck", "Base HumanRibcage", new Vector3(0f, 0.16f, 0f)),
                ("Base HumanHead", "Base HumanNeck", new Vector3(0f, 0.1f, 0.02f)),
            };
            foreach (string side in new[] { "L", "R" })
            {
                float x = side == "L" ? -1f : 1f;
                string h = "Base Human" + side;
                bones.Add((h + "Collarbone", "Base HumanRibcage", new Vector3(0.04f * x, 0.12f, 0f)));
                bones.Add((h + "Upperarm", h + "Collarbone", new Vector3(0.14f * x, 0f, 0f)));
                bones.Add((h + "Forearm1", h + "Upperarm", new Vector3(0.28f * x, 0f, 0f)));
                bones.Add((h + "Forearm2", h + "Forearm1", new Vector3(0.09f * x, 0f, 0f)));
                bones.Add((h + "Forearm3", h + "Forearm2", new Vector3(0.09f * x, 0f, 0f)));
                bones.Add((h + "Palm", h + "Forearm3", new Vector3(0.08f * x, 0f, 0f)));
                for (int finger = 1; finger <= 5; finger++)
                {
                    string parent = h + "Palm";
                    for (int joint = 1; joint <= 3; joint++)
                    {
                        string name = h + "Digit" + finger + joint;
                        bones.Add((name, parent, joint == 1 ? new Vector3(0.08f * x, 0f, 0.06f - 0.025f * finger) : new Vector3(0.025f * x, 0f, 0f)));
                        parent = name;
                    }
                }
                bones.Add((h + "Thigh1", "Base HumanPelvis", new Vector3(0.1f * x, -0.05f, 0f)));
                bones.Add((h + "Thigh2", h + "Thigh1", new Vector3(0f, -0.2f, 0f)));
                bones.Add((h + "Calf", h + "Thigh2", new Vector3(0f, -0.22f, 0f)));
                bones.Add((h + "Foot", h + "Calf", new Vector3(0f, -0.43f, 0f)));
                bones.Add((h + "Toe", h + "Foot", new Vector3(0f, -0.05f, 0.13f)));
            }
            bones.Add(("Weapon_root", "Base HumanRPalm", new Vector3(0.05f, 0f, 0.1f)));
            return bones.ToArray();
        }

        /// <summary>A new player model: the root, its PlayerBody with the body animator, and the skeleton under it.</summary>
        public static GameObject Create(string name)
        {
            GameObject root = new GameObject(name);
            GameObject bodyObject = new GameObject("PlayerBody");
            bodyObject.transform.SetParent(root.transform, false);
            Animator animator = bodyObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "player_anim_controller" };
            bodyObject.AddComponent<PlayerBody>();
            Dictionary<string, Transform> made = new Dictionary<string, Transform>();
            foreach ((string bone, string parent, Vector3 position) in Bones)
            {
                Transform transform = new GameObject(bone).transform;
                transform.SetParent(parent == null ? bodyObject.transform : made[parent], false);
                transform.localPosition = position;
                made[bone] = transform;
            }
            bodyObject.AddComponent<PlayerBones>().Build(bodyObject.GetComponent<PlayerBody>());
            return root;
        }
    }

    /// <summary>The game's customization data: the clothing templates and the outfit each side starts in.</summary>
    public static class ClothingCatalog
    {
        private static readonly (EPlayerSide Side, string Label, int First)[] Sides =
        {
            (EPlayerSide.Savage, "Scav", 0x01), (EPlayerSide.Usec, "Usec", 0x11), (EPlayerSide.Bear, "Bear", 0x21)
        };

        private static readonly (EBodyModelPart Part, string Label)[] Parts =
        {
            (EBodyModelPart.Head, "face"), (EBodyModelPart.Body, "top"), (EBodyModelPart.Feet, "pants"),
            (EBodyModelPart.Hands, "hands"), (EBodyModelPart.Texture, "operator")
        };

        /// <summary>A solver over every template: for each side a face, top, pants, hands and persona, in one numbered run.</summary>
        public static CustomizationSolver CreateSolver()
        {
            CustomizationSolver solver = new CustomizationSolver();
            foreach ((EPlayerSide side, string label, int first) in Sides)
                for (int i = 0; i < Parts.Length; i++)
                {
                    string name = label.ToLowerInvariant() + "_" + Parts[i].Label;
                    solver.ClothingTemplates.Add(new CustomizationTemplate
                    {
                        Id = (first + i).ToString("x24"),
                        Name = label + " " + Parts[i].Label,
                        BodyPart = Parts[i].Part,
                        Side = new List<EPlayerSide> { side },
                        Prefab = new ResourceKey { path = "assets/content/characters/clothing/" + name + ".bundle", rcid = name }
                    });
                }
            return solver;
        }

        /// <summary>The side's first template of each body part.</summary>
        public static BodyCustomization Outfit(CustomizationSolver solver, EPlayerSide side)
        {
            BodyCustomization outfit = new BodyCustomization();
            foreach (CustomizationTemplate template in solver.ClothingTemplates.Where(t => t.Side.Contains(side)))
                if (!outfit.ContainsKey(template.BodyPart))
                    outfit.Add(template.BodyPart, template.Id);
            return outfit;
        }
    }
}
