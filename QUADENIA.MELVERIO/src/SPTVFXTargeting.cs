/*
 * Each LateUpdate, while VisualSettings.ShouldRun allows it, the whole overlay is rebuilt. It
 * draws one VisualGraphic mesh between Begin and End, hands out text labels from a pool, and
 * optionally draws glow silhouettes through VisualGlow. Actor and marker lists are refreshed on
 * timers of unscaled time, and actor bones and renderers are cached per player until that player
 * leaves or the overlay hides. For every listed actor, DrawActor filters by category, range and
 * optional line of sight. It then projects the actor to the screen and draws each enabled feature,
 * or an edge arrow when the actor is off screen.
 */
using System.Collections.Generic;
using Comfort.Common;
using EFT;
using EFT.Interactive;
using EFT.InventoryLogic;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO {
/// <summary>
/// Live-raid visual toolkit: draws the "Gameplay - Visuals" settings (VisualSettings) over the
/// game view. Actor boxes, skeletons, head rings, labels, health bars, snaplines, facing lines,
/// off-screen arrows and glow silhouettes; loose-loot and extraction markers; radar; crosshair.
/// Everything is one VisualGraphic mesh plus pooled labels on a pixel-space overlay canvas.
/// </summary>
public sealed class SPTVFXVisualsController : MonoBehaviour
{
    // Bone name endings, and the pairs of indices into them that form the skeleton lines.
    private static readonly string[] BoneNames =
    {
        "HumanHead", "HumanNeck", "HumanPelvis",
        "HumanLUpperarm", "HumanLForearm1", "HumanLPalm",
        "HumanRUpperarm", "HumanRForearm1", "HumanRPalm",
        "HumanLThigh1", "HumanLCalf", "HumanLFoot",
        "HumanRThigh1", "HumanRCalf", "HumanRFoot"
    };
    /// <summary>
    /// Consecutive pairs index BoneNames, giving 14 lines: 0-1 is head to neck, 1-2 is neck to
    /// pelvis, then the arms hang from the neck and the legs from the pelvis.
    /// </summary>
    private static readonly int[] BonePairs = { 0, 1, 1, 2, 1, 3, 3, 4, 4, 5, 1, 6, 6, 7, 7, 8, 2, 9, 9, 10, 10, 11, 2, 12, 12, 13, 13, 14 };
    /// <summary>
    /// The seven parts whose current and maximum health are summed for the health bar.
    /// </summary>
    private static readonly EBodyPart[] HealthParts =
    {
        EBodyPart.Head, EBodyPart.Chest, EBodyPart.Stomach, EBodyPart.LeftArm,
        EBodyPart.RightArm, EBodyPart.LeftLeg, EBodyPart.RightLeg
    };
    /// <summary>
    /// Intervals are in seconds of unscaled time, so pausing or slowing game time does not stall
    /// the scans.
    /// </summary>
    private const float ActorScanInterval = 1f;
    private const float VisibilityInterval = 0.2f;
    private const float MarkerScanInterval = 2f;
    /// <summary>
    /// Radar radius in screen pixels.
    /// </summary>
    private const float RadarRadius = 90f;

    /// <summary>
    /// Per-player lookups that are too costly to repeat every frame.
    /// </summary>
    private sealed class ActorCache
    {
        /// <summary>
        /// Indexed like BoneNames; an entry stays null when no transform name ends with that bone
        /// name.
        /// </summary>
        internal Transform[] Bones;
        internal Renderer[] Renderers;
        /// <summary>
        /// Starts true, so an actor is shown until its first line-of-sight sample says otherwise.
        /// </summary>
        internal bool Visible = true;
    }

    private Canvas _canvas;
    private RectTransform _root;
    private VisualGraphic _graphic;
    private TMP_FontAsset _font;
    private readonly VisualGlow _glow = new VisualGlow();
    /// <summary>
    /// The pool grows as needed and is never shrunk. The first _labelsUsed entries are live this
    /// frame, and the rest are hidden at the end of LateUpdate.
    /// </summary>
    private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
    private int _labelsUsed;
    private readonly Dictionary<Player, ActorCache> _actors = new Dictionary<Player, ActorCache>();
    /// <summary>
    /// Rebuilt every ActorScanInterval; it never holds the main player.
    /// </summary>
    private readonly List<Player> _players = new List<Player>();
    private LootItem[] _loot = new LootItem[0];
    private ExfiltrationPoint[] _extracts = new ExfiltrationPoint[0];
    private float _nextActorScan, _nextVisibility, _nextMarkerScan;
    /// <summary>
    /// Scratch arrays reused for every actor by DrawSkeleton.
    /// </summary>
    private readonly Vector2[] _screenBones = new Vector2[BoneNames.Length];
    private readonly bool[] _boneInFront = new bool[BoneNames.Length];
    /// <summary>
    /// Indexed by glow category: 0 PMC, 1 scav, 2 boss, 3 corpse.
    /// </summary>
    private readonly Color[] _glowColors = new Color[4];

    /// <summary>
    /// Rich-text span in the given colour, used by the actor labels and the settings preview.
    /// </summary>
    internal static string ColoredDetail(string text, Color color)
        => "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";

    [UsedImplicitly]
    private void Awake()
    {
        // No CanvasScaler: one canvas unit is one screen pixel, so camera screen points are used
        // as they are.
        GameObject root = new GameObject("SPTVFX Visuals", typeof(RectTransform), typeof(Canvas));
        root.transform.SetParent(transform, false);
        _canvas = root.GetComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // That is 32763, one below the overlay window's 32764, so the SPTMVMUI window draws over
        // these visuals.
        _canvas.sortingOrder = short.MaxValue - 4;
        GameObject geometry = new GameObject("Geometry", typeof(RectTransform));
        geometry.transform.SetParent(root.transform, false);
        _root = (RectTransform)geometry.transform;
        _root.anchorMin = Vector2.zero;
        _root.anchorMax = Vector2.one;
        _root.pivot = Vector2.zero;
        _root.offsetMin = Vector2.zero;
        _root.offsetMax = Vector2.zero;
        _graphic = geometry.AddComponent<VisualGraphic>();
        _graphic.raycastTarget = false;
        _font = TMP_FontAsset.CreateFontAsset(Resources.GetBuiltinResource<Font>("Arial.ttf"));
        // Starts hidden; LateUpdate enables the canvas only when drawing is allowed.
        _canvas.enabled = false;
    }

    [UsedImplicitly]
    private void LateUpdate()
    {
        GameWorld world = Singleton<GameWorld>.Instance;
        Camera camera = Camera.main;
        bool replay = SPTVFXDemoController.IsReplayWorldActive || SPTVFXDemoController.IsDedicatedReplaySession || SPTVFXDemoController.MediaExporting;
        bool run = VisualSettings.ShouldRun(VisualSettings.Enabled.Value, world?.MainPlayer != null && camera != null, replay,
            SPTVFXDemoController.IsRecording, VisualSettings.HideRecording.Value, SPTMVMUI.IsOverlayOpen, VisualSettings.HideMenu.Value);
        // The enabled check means Hide runs once, on the frame drawing stops, and not every frame
        // after that.
        if (!run)
        {
            if (_canvas.enabled) Hide();
            return;
        }

        _canvas.enabled = true;
        float now = Time.unscaledTime;
        // The timers start at 0, so the first frame that runs scans at once.
        if (now >= _nextActorScan) ScanActors(world);
        if (now >= _nextMarkerScan) ScanMarkers();
        // Line-of-sight tests run only every 0.2 s; in between, each actor's cached result is
        // reused.
        bool sampleVisibility = VisualSettings.VisibleOnly.Value && now >= _nextVisibility;
        if (sampleVisibility) _nextVisibility = now + VisibilityInterval;

        _graphic.Begin();
        _labelsUsed = 0;
        // When glow is off or cannot be prepared, glow resources left from a previous frame are
        // released.
        bool glow = VisualSettings.Glow.Value && PrepareGlow(camera);
        if (!glow && _glow.Active) _glow.Dispose();
        foreach (Player player in _players)
            DrawActor(camera, player, sampleVisibility, glow);
        if (glow) _glow.End();
        DrawMarkers(camera);
        if (VisualSettings.Radar.Value) DrawRadar(camera);
        if (VisualSettings.Crosshair.Value) DrawCrosshair();
        _graphic.End();
        // Labels not claimed this frame are hidden, not destroyed, so the pool can reuse them.
        for (int i = _labelsUsed; i < _labels.Count; i++)
            if (_labels[i].gameObject.activeSelf) _labels[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// An empty Begin/End pair clears the mesh. Dropping the caches means bones and renderers are
    /// looked up afresh when drawing resumes.
    /// </summary>
    private void Hide()
    {
        _canvas.enabled = false;
        _graphic.Begin();
        _graphic.End();
        _glow.Dispose();
        _actors.Clear();
        _players.Clear();
    }

    /// <summary>
    /// Lists every other player with a health controller, living or dead, and forgets caches for
    /// players no longer listed or already destroyed.
    /// </summary>
    private void ScanActors(GameWorld world)
    {
        _nextActorScan = Time.unscaledTime + ActorScanInterval;
        _players.Clear();
        if (world.AllPlayersEverExisted == null) return;
        foreach (Player player in world.AllPlayersEverExisted)
            if (player != null && player != world.MainPlayer && player.HealthController != null)
                _players.Add(player);
        // Caches of actors that left the world go with them.
        var gone = new List<Player>();
        foreach (Player cached in _actors.Keys) if (cached == null || !_players.Contains(cached)) gone.Add(cached);
        foreach (Player cached in gone) _actors.Remove(cached);
    }

    /// <summary>
    /// FindObjectsOfType searches the whole scene, so it runs only every 2 s; a disabled feature
    /// gets an empty array and no search.
    /// </summary>
    private void ScanMarkers()
    {
        _nextMarkerScan = Time.unscaledTime + MarkerScanInterval;
        _loot = VisualSettings.Loot.Value ? FindObjectsOfType<LootItem>() : new LootItem[0];
        _extracts = VisualSettings.Extracts.Value ? FindObjectsOfType<ExfiltrationPoint>() : new ExfiltrationPoint[0];
    }

    /// <summary>
    /// Matches bone transforms by case-insensitive name suffix, inactive ones included, keeping the
    /// first match for each bone. Renderers are collected once, so renderers added later are not
    /// glowed until the cache is rebuilt.
    /// </summary>
    private ActorCache Cache(Player player)
    {
        if (_actors.TryGetValue(player, out ActorCache cache)) return cache;
        cache = new ActorCache { Bones = new Transform[BoneNames.Length], Renderers = player.GetComponentsInChildren<Renderer>() };
        foreach (Transform bone in player.GetComponentsInChildren<Transform>(true))
            for (int i = 0; i < BoneNames.Length; i++)
                if (cache.Bones[i] == null && bone.name.EndsWith(BoneNames[i], System.StringComparison.OrdinalIgnoreCase))
                    cache.Bones[i] = bone;
        _actors[player] = cache;
        return cache;
    }

    private bool PrepareGlow(Camera camera)
    {
        _glowColors[0] = VisualSettings.FeatureColor(VisualSettings.Glow, VisualSettings.PmcColor.Value);
        _glowColors[1] = VisualSettings.FeatureColor(VisualSettings.Glow, VisualSettings.ScavColor.Value);
        _glowColors[2] = VisualSettings.FeatureColor(VisualSettings.Glow, VisualSettings.BossColor.Value);
        _glowColors[3] = VisualSettings.FeatureColor(VisualSettings.Glow, VisualSettings.CorpseColor.Value);
        return _glow.Begin(camera, _canvas.transform, _glowColors, VisualSettings.GlowOpacity.Value, VisualSettings.GlowRadius.Value);
    }

    /// <summary>
    /// Filters run from cheapest to costliest: category, range, line of sight. Glow is drawn before
    /// the screen test, so an actor out of view can still be outlined. Boxes, skeleton and labels
    /// follow only when the projected box overlaps the screen.
    /// </summary>
    private void DrawActor(Camera camera, Player player, bool sampleVisibility, bool glow)
    {
        if (player == null || player.HealthController == null) return;
        bool alive = player.HealthController.IsAlive;
        string role = player.Profile?.Info?.Settings?.Role.ToString() ?? string.Empty;
        int category = VisualSettings.Category(role, player.Side);
        if (!VisualSettings.Allows(category, alive)) return;
        Vector3 feet = player.Transform.position;
        float distance = Vector3.Distance(camera.transform.position, feet);
        if (distance > VisualSettings.Range.Value) return;

        ActorCache cache = Cache(player);
        Transform head = cache.Bones[0];
        // Without a head bone, the head is assumed 1.7 m above the feet.
        Vector3 headPosition = head != null ? head.position : feet + Vector3.up * 1.7f;
        if (sampleVisibility)
        {
            // Blocked when the line from the camera to the head hits something that is not part of
            // the actor itself.
            cache.Visible = !Physics.Linecast(camera.transform.position, headPosition, out RaycastHit hit) ||
                hit.collider.transform.IsChildOf(player.Transform);
        }
        if (VisualSettings.VisibleOnly.Value && !cache.Visible) return;

        Color color = VisualSettings.ColorFor(category, alive);
        float width = VisualSettings.Width.Value;
        // Dead actors use the corpse glow colour whatever their category.
        int glowCategory = alive ? category : 3;
        if (glow)
            foreach (Renderer renderer in cache.Renderers)
                if (renderer != null) _glow.Draw(renderer, renderer.sharedMaterials.Length, glowCategory);

        Vector3 screenFeet = camera.WorldToScreenPoint(feet);
        // Raising the head point by 0.15 m lets the box clear the top of the head.
        Vector3 screenHead = camera.WorldToScreenPoint(headPosition + Vector3.up * 0.15f);
        // Only when both points are behind the camera does the actor get an arrow in place of a
        // box.
        if (screenFeet.z <= 0f && screenHead.z <= 0f)
        {
            if (VisualSettings.Arrows.Value) DrawArrow(camera, feet, VisualSettings.FeatureColor(VisualSettings.Arrows, color), width);
            return;
        }
        // Example: feet at y 200 and head at y 380 give height 180 and width 81, from feet.x -
        // 40.5 to feet.x + 40.5. The 4-pixel floor keeps distant actors visible.
        float height = Mathf.Max(4f, Mathf.Abs(screenHead.y - screenFeet.y));
        Rect box = new Rect(screenFeet.x - height * 0.225f, Mathf.Min(screenFeet.y, screenHead.y), height * 0.45f, height);
        // Any overlap with the screen counts as on screen.
        bool onScreen = box.xMax >= 0f && box.xMin <= Screen.width && box.yMax >= 0f && box.yMin <= Screen.height;
        if (!onScreen)
        {
            if (VisualSettings.Arrows.Value) DrawArrow(camera, feet, VisualSettings.FeatureColor(VisualSettings.Arrows, color), width);
            return;
        }

        if (VisualSettings.Fill.Value)
        {
            Color fill = VisualSettings.FeatureColor(VisualSettings.Fill, color);
            fill.a *= 0.08f;
            _graphic.Rect(box, fill);
        }
        if (VisualSettings.Boxes.Value)
            _graphic.Box(box, VisualSettings.FeatureColor(VisualSettings.Boxes, color), width, VisualSettings.Corners.Value);
        if (VisualSettings.Skeleton.Value) DrawSkeleton(camera, cache, VisualSettings.FeatureColor(VisualSettings.Skeleton, color), width);
        if (VisualSettings.Head.Value && head != null)
        {
            Vector3 headPoint = camera.WorldToScreenPoint(head.position);
            if (headPoint.z > 0f) _graphic.Circle(headPoint, Mathf.Max(3f, height * 0.07f), VisualSettings.FeatureColor(VisualSettings.Head, color), width);
        }
        if (VisualSettings.Health.Value && alive) DrawHealth(player, box, color);
        // Screen y 0 is the bottom edge, so the line runs from the bottom centre of the screen to
        // the box's lower edge.
        if (VisualSettings.Snaplines.Value)
            _graphic.Line(new Vector2(Screen.width * 0.5f, 0f), new Vector2(box.center.x, box.yMin), VisualSettings.FeatureColor(VisualSettings.Snaplines, color), width);
        if (VisualSettings.Facing.Value && alive)
        {
            // The facing line shows 1.5 m of the look direction from the head, and is skipped if
            // either end is behind the camera.
            Vector3 look = camera.WorldToScreenPoint(headPosition + player.LookDirection.normalized * 1.5f);
            Vector3 from = camera.WorldToScreenPoint(headPosition);
            if (look.z > 0f && from.z > 0f) _graphic.Line(from, look, VisualSettings.FeatureColor(VisualSettings.Facing, color), width);
        }

        float size = VisualSettings.TextSize.Value;
        if (VisualSettings.Names.Value)
            PlaceLabel(player.Profile?.Nickname ?? "unknown", new Vector2(box.center.x, box.yMax + size), size,
                VisualSettings.FeatureColor(VisualSettings.Names, VisualSettings.DefaultFeatureColor(VisualSettings.Names)));
        // Role and distance are joined by " · " only when both are enabled; with neither, the
        // detail is empty and no line is placed.
        string detail = (VisualSettings.Roles.Value ? ColoredDetail(RoleLabel(category, role, player.Side, alive), VisualSettings.FeatureColor(VisualSettings.Roles, color)) : "")
            + (VisualSettings.Roles.Value && VisualSettings.Distance.Value ? " · " : "")
            + (VisualSettings.Distance.Value ? ColoredDetail(distance.ToString("F0") + "m", VisualSettings.FeatureColor(VisualSettings.Distance, color)) : "");
        // Lines stack downward from the box. Example at size 12: detail at yMin - 10.8, weapon at
        // yMin - 24. Without a detail line, the weapon takes the detail's place.
        float below = box.yMin - size * 0.9f;
        if (detail.Length > 0)
        {
            PlaceLabel(detail, new Vector2(box.center.x, below), size * 0.85f, color);
            below -= size * 1.1f;
        }
        if (VisualSettings.Weapon.Value && alive)
        {
            Item item = player.HandsController?.Item;
            if (item != null)
                PlaceLabel(item.ShortName, new Vector2(box.center.x, below), size * 0.8f,
                    VisualSettings.FeatureColor(VisualSettings.Weapon, VisualSettings.DefaultFeatureColor(VisualSettings.Weapon)));
        }
    }

    private static string RoleLabel(int category, string role, EPlayerSide side, bool alive)
    {
        // Category 2 shows the role name, category 0 shows the side, and any other category shows
        // SCAV.
        string label = category == 2 ? role.ToUpperInvariant() : category == 0 ? side.ToString().ToUpperInvariant() : "SCAV";
        return alive ? label : label + " (DEAD)";
    }

    /// <summary>
    /// A bone that is missing or behind the camera removes every line that touches it.
    /// </summary>
    private void DrawSkeleton(Camera camera, ActorCache cache, Color color, float width)
    {
        for (int i = 0; i < BoneNames.Length; i++)
        {
            Transform bone = cache.Bones[i];
            _boneInFront[i] = false;
            if (bone == null) continue;
            Vector3 point = camera.WorldToScreenPoint(bone.position);
            _boneInFront[i] = point.z > 0f;
            _screenBones[i] = point;
        }
        for (int i = 0; i < BonePairs.Length; i += 2)
            if (_boneInFront[BonePairs[i]] && _boneInFront[BonePairs[i + 1]])
                _graphic.Line(_screenBones[BonePairs[i]], _screenBones[BonePairs[i + 1]], color, width);
    }

    private void DrawHealth(Player player, Rect box, Color color)
    {
        float current = 0f, maximum = 0f;
        foreach (EBodyPart part in HealthParts)
        {
            var health = player.HealthController.GetBodyPartHealth(part);
            current += health.Current;
            maximum += health.Maximum;
        }
        // A zero total maximum gives an empty bar instead of a division by zero.
        float fraction = maximum > 0f ? Mathf.Clamp01(current / maximum) : 0f;
        // A black backing one pixel larger than the track, then the bar filling from the bottom.
        _graphic.Rect(new Rect(box.xMin - 7f, box.yMin - 1f, 4f, box.height + 2f), Color.black);
        _graphic.Rect(new Rect(box.xMin - 6f, box.yMin, 2f, box.height * fraction),
            VisualSettings.FeatureColor(VisualSettings.Health, VisualSettings.DefaultFeatureColor(VisualSettings.Health)));
    }

    /// <summary>
    /// A chevron on a ring around the screen centre, pointing at an actor outside the view.
    /// </summary>
    private void DrawArrow(Camera camera, Vector3 world, Color color, float width)
    {
        // In camera space, x and y give the screen-plane direction towards the actor.
        Vector3 local = camera.transform.InverseTransformPoint(world);
        Vector2 direction = new Vector2(local.x, local.y);
        // Behind the camera the vertical sense flips; only the side matters for the pointer.
        if (local.z < 0f && direction.sqrMagnitude < 0.0001f) direction = Vector2.down;
        if (direction.sqrMagnitude < 0.0001f) return;
        direction.Normalize();
        Vector2 centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        // The ring is 42% of the shorter screen side, for example 453.6 pixels at 1920 x 1080. The
        // chevron's arms start 14 pixels back from the tip and 8 pixels to either side.
        float radius = Mathf.Min(Screen.width, Screen.height) * 0.42f;
        Vector2 tip = centre + direction * radius;
        Vector2 side = new Vector2(-direction.y, direction.x) * 8f;
        Vector2 back = tip - direction * 14f;
        _graphic.Line(back + side, tip, color, width);
        _graphic.Line(back - side, tip, color, width);
    }

    /// <summary>
    /// Loot is limited by MarkerRange and skips inactive items. Extracts have no range limit and
    /// show name, status and distance.
    /// </summary>
    private void DrawMarkers(Camera camera)
    {
        float size = VisualSettings.TextSize.Value * 0.85f;
        if (VisualSettings.Loot.Value)
        {
            Color color = VisualSettings.FeatureColor(VisualSettings.Loot, VisualSettings.DefaultFeatureColor(VisualSettings.Loot));
            foreach (LootItem loot in _loot)
            {
                if (loot == null || loot.Item == null || !loot.gameObject.activeInHierarchy) continue;
                Vector3 position = loot.transform.position;
                float distance = Vector3.Distance(camera.transform.position, position);
                if (distance > VisualSettings.MarkerRange.Value) continue;
                Vector3 point = camera.WorldToScreenPoint(position);
                if (point.z <= 0f) continue;
                _graphic.Circle(point, 3f, color, 1f);
                PlaceLabel(loot.Item.ShortName + " " + distance.ToString("F0") + "m", new Vector2(point.x, point.y + size), size, color);
            }
        }
        if (VisualSettings.Extracts.Value)
        {
            Color color = VisualSettings.FeatureColor(VisualSettings.Extracts, VisualSettings.DefaultFeatureColor(VisualSettings.Extracts));
            foreach (ExfiltrationPoint extract in _extracts)
            {
                if (extract == null) continue;
                Vector3 position = extract.transform.position;
                Vector3 point = camera.WorldToScreenPoint(position);
                if (point.z <= 0f) continue;
                float distance = Vector3.Distance(camera.transform.position, position);
                _graphic.Box(new Rect(point.x - 5f, point.y - 5f, 10f, 10f), color, 1.5f, false);
                PlaceLabel((extract.Settings?.Name ?? extract.name) + " · " + extract.Status + " · " + distance.ToString("F0") + "m",
                    new Vector2(point.x, point.y + size + 4f), size, color);
            }
        }
    }

    /// <summary>
    /// Sits in the top-right corner with a 24-pixel margin. Actors are filtered by category like
    /// the main view, but not by line of sight.
    /// </summary>
    private void DrawRadar(Camera camera)
    {
        Color color = VisualSettings.FeatureColor(VisualSettings.Radar, VisualSettings.DefaultFeatureColor(VisualSettings.Radar));
        Vector2 centre = new Vector2(Screen.width - RadarRadius - 24f, Screen.height - RadarRadius - 24f);
        Color back = new Color(0.01f, 0.012f, 0.014f, 0.55f);
        _graphic.Rect(new Rect(centre.x - RadarRadius, centre.y - RadarRadius, RadarRadius * 2f, RadarRadius * 2f), back);
        _graphic.Circle(centre, RadarRadius, color, 1f);
        // The short vertical tick marks the camera's own position and forward direction.
        _graphic.Line(centre + Vector2.down * 4f, centre + Vector2.up * 6f, color, 1f);
        // Camera-relative: up on the radar is the camera's horizontal forward.
        float yaw = camera.transform.eulerAngles.y;
        // Undoing the camera's yaw puts its forward direction on +z, which maps to up on the
        // radar. Example: with range 100, an actor 50 m straight ahead lands 45 pixels above the
        // centre.
        Quaternion toRadar = Quaternion.Euler(0f, -yaw, 0f);
        float range = VisualSettings.RadarRange.Value;
        foreach (Player player in _players)
        {
            if (player == null || player.HealthController == null) continue;
            bool alive = player.HealthController.IsAlive;
            int category = VisualSettings.Category(player.Profile?.Info?.Settings?.Role.ToString() ?? string.Empty, player.Side);
            if (!VisualSettings.Allows(category, alive)) continue;
            Vector3 offset = toRadar * (player.Transform.position - camera.transform.position);
            Vector2 flat = new Vector2(offset.x, offset.z);
            if (flat.magnitude > range) continue;
            // Dots are placed only within range, so none is drawn outside the ring.
            Vector2 dot = centre + flat / range * RadarRadius;
            _graphic.Rect(new Rect(dot.x - 2.5f, dot.y - 2.5f, 5f, 5f), VisualSettings.ColorFor(category, alive));
        }
    }

    private void DrawCrosshair()
    {
        Color color = VisualSettings.FeatureColor(VisualSettings.Crosshair, VisualSettings.DefaultFeatureColor(VisualSettings.Crosshair));
        Vector2 centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        float width = VisualSettings.Width.Value;
        _graphic.Line(centre + Vector2.left * 8f, centre + Vector2.left * 2f, color, width);
        _graphic.Line(centre + Vector2.right * 2f, centre + Vector2.right * 8f, color, width);
        _graphic.Line(centre + Vector2.down * 8f, centre + Vector2.down * 2f, color, width);
        _graphic.Line(centre + Vector2.up * 2f, centre + Vector2.up * 8f, color, width);
    }

    /// <summary>
    /// Pooled labels are handed out in order, and a new one is created only when the pool runs out.
    /// Anchoring at the bottom-left with no canvas scaler makes anchoredPosition equal to screen
    /// pixels. Each label has a fixed 320 x 24 box centred on the point, with rich text on for
    /// coloured details.
    /// </summary>
    private void PlaceLabel(string text, Vector2 position, float size, Color color)
    {
        if (_labelsUsed == _labels.Count)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(_root, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(320f, 24f);
            TextMeshProUGUI created = go.GetComponent<TextMeshProUGUI>();
            created.font = _font;
            created.fontStyle = FontStyles.Bold;
            created.alignment = TextAlignmentOptions.Center;
            created.enableWordWrapping = false;
            created.richText = true;
            created.raycastTarget = false;
            _labels.Add(created);
        }
        TextMeshProUGUI label = _labels[_labelsUsed++];
        if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
        label.rectTransform.anchoredPosition = position;
        label.fontSize = size;
        label.color = color;
        label.text = text;
    }

    [UsedImplicitly]
    private void OnDestroy()
    {
        // Glow resources belong to this component and are released with it.
        _glow.Dispose();
    }
}
}
