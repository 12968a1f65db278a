/*
 * Draws IMGUI number rows for editing one IK contact's weight, twist, frame range and per-axis
 * target and pole, and asynchronously builds a replay actor visual from game asset bundles. Each
 * edited value goes through a caller-supplied edit callback as a label plus a mutation delegate,
 * and refresh is called when typed text is rejected. The visual builder collects bundle paths,
 * retains and loads them, instantiates the base player prefab, and initializes its PlayerBody.
 * When a failure names a bundle that is not yet in the set, it adds that bundle and retries, up to
 * eight attempts in all. A successful retain handle goes into the caller's list, or into the
 * controller's _replayAssetRetains when none is given, so the loaded bundles outlive the call.
 */
using Comfort.Common;
using Diz.Binding;
using Diz.DependencyManager;
using Diz.Resources;
using EFT;
using EFT.InventoryLogic;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// One labelled row. The field is redrawn each frame from value, so typed text survives
        /// only if it commits. If the text equals the formatted value nothing happens. Otherwise it
        /// must parse with invariant culture and pass ActorAnimationData.Finite to reach edit. Any
        /// other text calls refresh instead.
        /// </summary>
        private void ContactNumber(
            string label,
            float value,
            Action<float> edit,
            Action refresh)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(Scale(112f)));

            // Rounds to at most three decimals, e.g. 0.12345 shows "0.123". An untouched field
            // returns exactly this string, so the value is not re-committed every frame.
            string shown = value.ToString("0.###", CultureInfo.InvariantCulture);

            string text = GUILayout.TextField(
                shown,
                GUILayout.Width(Scale(220f)));

            if (text != shown)
            {
                if (float.TryParse(
                        text,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out float parsed)
                    && ActorAnimationData.Finite(parsed))
                {
                    edit(parsed);
                }
                else
                {
                    refresh();
                }
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws two rows for one axis index (0 = X, 1 = Y, 2 = Z): one for the IK target and one
        /// for the pole.
        /// </summary>
        private void ContactVectorAxis(
            string label,
            int axis,
            ActorAnimationContact contact,
            Action<string, Action> edit,
            Action refresh)
        {
            ContactNumber(
                "Target " + label,
                ((Vector3)contact.Position)[axis],
                delegate(float v)
                {
                    edit("IK target", delegate
                    {
                        // Copies the whole vector, changes one component clamped to ±10000, and
                        // assigns the vector back. For example, typing 20000 on axis 1 stores y =
                        // 10000 and leaves x and z as they were.
                        Vector3 target = (Vector3)contact.Position;
                        target[axis] = Mathf.Clamp(v, -10000f, 10000f);
                        contact.Position = (DemoVector3)target;
                    });
                },
                refresh);

            ContactNumber(
                "Pole " + label,
                ((Vector3)contact.Pole)[axis],
                delegate(float v)
                {
                    edit("IK pole", delegate
                    {
                        Vector3 pole = (Vector3)contact.Pole;
                        pole[axis] = Mathf.Clamp(v, -10000f, 10000f);
                        contact.Pole = (DemoVector3)pole;
                    });
                },
                refresh);
        }

        /// <summary>
        /// Each field passes edit a label and a closure that changes the contact. The closures
        /// capture placement, joint and contact, so they read the clip's contact list when edit
        /// runs them, not when the row is drawn.
        /// </summary>
        private void DrawContactControls(
            ActorAnimationPlacement placement,
            string joint,
            ActorAnimationContact contact,
            Action<string, Action> edit,
            Action refresh)
        {
            ContactNumber("Weight", contact.Influence, delegate(float v)
            {
                edit("IK weight", delegate
                {
                    // Weight is kept in 0..1, e.g. 1.7 becomes 1.
                    contact.Influence = Mathf.Clamp01(v);
                });
            }, refresh);

            ContactNumber("Twist", contact.Twist, delegate(float v)
            {
                edit("IK twist", delegate
                {
                    // Twist is kept in -180..180.
                    contact.Twist = Mathf.Clamp(v, -180f, 180f);
                });
            }, refresh);

            ContactNumber("Start F", contact.Start, delegate(float v)
            {
                edit("IK start", delegate
                {
                    // The lowest allowed start is one past the latest End among other contacts on
                    // the same joint that end before this contact's current Start, or 0 if there
                    // are none. For example, neighbours ending at 9 and 19 with Start 30 give
                    // floor 20. Typing 15 then stores 20, and typing 40 with End 35 stores 35.
                    int floor = placement.Clip.Contacts.Where(delegate(ActorAnimationContact c)
                    {
                        return c != contact
                            && c.Joint == joint
                            && c.End < contact.Start;
                    }).Select(delegate(ActorAnimationContact c)
                    {
                        return c.End + 1;
                    }).DefaultIfEmpty(0).Max();

                    contact.Start = Mathf.Clamp(Mathf.RoundToInt(v), floor, contact.End);
                    // Changing the frame span zeroes both blend lengths, so old blend values are
                    // not kept against the new range.
                    contact.BlendIn = contact.BlendOut = 0;
                });
            }, refresh);

            ContactNumber("End F", contact.End, delegate(float v)
            {
                edit("IK end", delegate
                {
                    // The highest allowed end is one before the earliest Start among other
                    // same-joint contacts that begin after this contact's current End, or
                    // Clip.Frames if there are none. For example, a neighbour starting at 50 gives
                    // ceiling 49. The result is also kept at or above Start.
                    int ceiling = placement.Clip.Contacts.Where(delegate(ActorAnimationContact c)
                    {
                        return c != contact
                            && c.Joint == joint
                            && c.Start > contact.End;
                    }).Select(delegate(ActorAnimationContact c)
                    {
                        return c.Start - 1;
                    }).DefaultIfEmpty(placement.Clip.Frames).Min();

                    contact.End = Mathf.Clamp(Mathf.RoundToInt(v), contact.Start, ceiling);
                    contact.BlendIn = contact.BlendOut = 0;
                });
            }, refresh);

            // Substring picks the axis letter, giving rows labelled X, Y and Z.
            for (int axis = 0; axis < 3; axis++)
            {
                ContactVectorAxis("XYZ".Substring(axis, 1), axis, contact, edit, refresh);
            }
        }

        private async Task<GameObject> BuildRecordedProfileVisualAsync(
            DemoActorDefinition definition,
            Profile profile,
            Vector3 position,
            List<IDisposable> assetRetains,
            CancellationToken cancellation)
        {
            // With a driver appearance, equipment, customization and side all come from it. Side
            // is parsed from its string with Enum.Parse, which throws on an unknown name before
            // any object exists. Without one, equipment comes from the profile and customization
            // is chosen later.
            DriverAppearance appearance = DriverAppearanceData.Read(definition);
            InventoryEquipment equipment = appearance != null
                ? OccupantCosmetics.Equipment(appearance)
                : CreateReplayVisualEquipment(profile);
            BodyCustomization driverCustomization = appearance != null
                ? DriverAppearanceData.Customization(appearance)
                : null;
            EPlayerSide side = appearance != null
                ? (EPlayerSide)Enum.Parse(typeof(EPlayerSide), appearance.Side)
                : profile.Side;

            GameObject root = new GameObject("SPTVFX Visual Replay Actor " + (definition.Name ?? definition.Id));
            root.transform.position = position;

            // A caller-supplied list means the caller takes the root inactive. Later the root is
            // activated only when no list was given.
            if (assetRetains != null)
            {
                root.SetActive(false);
            }

            GameObject visual = null;
            IEasyAssets easyAssets = Singleton<IEasyAssets>.Instance;

            if (easyAssets == null)
            {
                // The root is destroyed before throwing, so a missing asset service leaves no
                // empty object in the scene.
                Destroy(root);
                throw new InvalidOperationException("IEasyAssets is unavailable");
            }

            // A HashSet ignores duplicate paths. Its Add also reports whether a missing bundle is
            // new, which the retry test relies on.
            HashSet<string> bundlePaths = CollectRecordedProfileBundlePaths(profile, equipment);

            if (driverCustomization != null)
            {
                AddCustomizationBundlePaths(
                    bundlePaths,
                    Singleton<CustomizationSolver>.Instance,
                    driverCustomization,
                    "driver clothing");
            }

            AddRecordedBundlePaths(bundlePaths, definition.CustomizationBundlePaths);

            int attempts = 0;
            int onDemandBundles = 0;

            while (true)
            {
                attempts++;
                // Reset each pass so the catch releases only this attempt's retain.
                IDisposable retain = null;

                try
                {
                    Stopwatch bundleTimer = Stopwatch.StartNew();
                    cancellation.ThrowIfCancellationRequested();

                    DependencyGraph<IEasyBundle>.Token token = easyAssets.Retain(bundlePaths, null, cancellation);

                    if (token == null)
                    {
                        throw new InvalidOperationException("player visual bundle retain returned null");
                    }

                    // The handle is kept before awaiting the load, so a failed or cancelled load
                    // can still be released in the catch.
                    retain = token as IDisposable;
                    await token.LoadBundles();
                    cancellation.ThrowIfCancellationRequested();
                    bundleTimer.Stop();

                    GameObject prefab = easyAssets.GetAsset<GameObject>(ReplayBasePlayerBundle, null);

                    if (prefab == null)
                    {
                        throw new InvalidOperationException("playersuperior visual prefab was not found in its retained bundle");
                    }

                    // The prefab is placed under root with local coordinates, so it takes the
                    // root's position.
                    visual = Instantiate(prefab, root.transform, false);
                    visual.name = "Recorded Profile Visual";
                    visual.SetActive(true);

                    PlayerBody body = visual.GetComponentInChildren<PlayerBody>(true);

                    if (body == null)
                    {
                        throw new InvalidOperationException("playersuperior visual prefab has no PlayerBody");
                    }

                    // Driver clothing wins. Otherwise the best customization from the profile and
                    // definition is used, and a missing one fails this attempt.
                    BodyCustomization customization = driverCustomization ?? GetBestReplayCustomization(profile, definition);

                    if (customization == null)
                    {
                        throw new InvalidOperationException("recorded profile has no body customization");
                    }

                    InventoryEquipment dressedEquipment = equipment;
                    Slot weaponSlot = dressedEquipment?.GetSlot(EquipmentSlot.FirstPrimaryWeapon);
                    // With no appearance, the hands item is the primary weapon slot's reactive
                    // item, which is null if there is no equipment or no slot. With an appearance,
                    // it is an empty state. The full Init runs only when both equipment and this
                    // state exist. Otherwise the body is initialized from customization alone.
                    BindableState<Item> itemInHands = appearance == null
                        ? weaponSlot?.ReactiveContainedItem
                        : new BindableState<Item>(null, null);

                    if (dressedEquipment != null && itemInHands != null)
                    {
                        await body.Init(
                            customization,
                            dressedEquipment,
                            itemInHands,
                            0,
                            side,
                            appearance != null ? "" : profile.Id,
                            null,
                            false);
                    }
                    else
                    {
                        await body.Init(customization, 0, side);
                    }

                    cancellation.ThrowIfCancellationRequested();
                    body.UpdatePlayerRenders(EPointOfView.ThirdPerson, side);

                    DemoLog("recorded profile visual instantiated from retained EFT bundle | actorId="
                        + definition.Id
                        + " | bundles=" + bundlePaths.Count.ToString()
                        + " | onDemandBundles=" + onDemandBundles.ToString()
                        + " | attempts=" + attempts.ToString()
                        + " | bundleLoadMs=" + bundleTimer.ElapsedMilliseconds.ToString()
                        + " | customizationParts=" + customization.Count.ToString()
                        + " | equipmentDressed=" + (dressedEquipment != null && itemInHands != null).ToString());

                    // Ownership of the retain moves to the list here. The loop exits only through
                    // this break or by rethrowing.
                    if (retain != null)
                    {
                        (assetRetains ?? _replayAssetRetains).Add(retain);
                    }

                    break;
                }
                catch (Exception ex)
                {
                    // The visual reference is captured before it is cleared, so the release helper
                    // gets the destroyed object. The list holds null if the failure came before
                    // instantiation.
                    List<UnityEngine.Object> destroyed = new List<UnityEngine.Object> { visual };

                    if (visual != null)
                    {
                        DestroyRecordedVisual(visual);
                        visual = null;
                    }

                    if (retain != null)
                    {
                        await ReleaseReplayAssetRetainsAfterDestroy(
                            new List<IDisposable> { retain },
                            destroyed);
                    }

                    // One level of reflection wrapping is removed so the real cause is used for
                    // both the missing-bundle check and the rethrow.
                    Exception cause = ex is TargetInvocationException && ex.InnerException != null
                        ? ex.InnerException
                        : ex;

                    // All three must hold. Requiring the path to be new stops a loop on the same
                    // bundle, and the count check caps the work at eight attempts.
                    if (attempts < 8
                        && TryExtractMissingBundlePath(cause, out string missingBundle)
                        && bundlePaths.Add(missingBundle))
                    {
                        onDemandBundles++;
                        DemoWarn("recorded ghost needs a bundle this session didn't preload; retrying with it loaded | actorId="
                            + definition.Id
                            + " | bundle=" + missingBundle
                            + " | attempt=" + attempts.ToString());
                        continue;
                    }

                    DemoWarn("recorded bundle visual unavailable; refusing live host clone | actorId="
                        + definition.Id
                        + " | fallback=proxy | "
                        + cause.GetType().Name
                        + " - "
                        + cause.Message);
                    // The root goes before rethrowing. The rethrow keeps the cause's original
                    // stack trace. Throw does not return, so the bare throw is never reached.
                    DestroyRecordedVisual(root);
                    ExceptionDispatchInfo.Capture(cause).Throw();
                    throw;
                }
            }

            // After success the copy is made inert: Player components are disabled, colliders are
            // turned off, and rigidbodies become kinematic without collisions, so the ghost
            // neither runs player logic nor interacts physically.
            foreach (Player player in root.GetComponentsInChildren<Player>(true))
            {
                player.enabled = false;
            }

            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            foreach (Rigidbody rigidbody in root.GetComponentsInChildren<Rigidbody>(true))
            {
                rigidbody.isKinematic = true;
                rigidbody.detectCollisions = false;
            }

            root.SetActive(assetRetains == null);

            if (visual != null)
            {
                visual.SetActive(true);
            }

            // Called on the whole root with the actor id, after activation state is settled.
            HideEmbeddedPlayerBodyWeapons(root, definition.Id);

            // Inactive children are counted too, so a root kept inactive for the caller still
            // passes when its renderers exist. With zero renderers the root is destroyed and the
            // build fails.
            int renderers = root.GetComponentsInChildren<Renderer>(true).Count(delegate(Renderer renderer)
            {
                return renderer != null;
            });

            if (renderers == 0)
            {
                DestroyRecordedVisual(root);
                throw new InvalidOperationException("visual ghost initialized without any renderers");
            }

            DemoLog("visual ghost presentation validated | actorId=" + definition.Id + " | renderers=" + renderers.ToString());
            return root;
        }
    }
}
