/*
 * Loads the controller settings from the BepInEx config into static entries and turns them into
 * values the drive code can read. Bind must run before any of it means anything: until then Active
 * is false, Settings returns the built-in default and every action resolves to None. Settings
 * builds a DrivePadSettings from the current entry values. Button and Label look up the bound
 * button for an action. BindingRevision goes up on each Bind and on each button change, so readers
 * can tell when cached labels are stale.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace QUADENIA.MELVERIO;

/// <summary>
/// The game-controller side of Drive &amp; Record: whether a pad is read, which XInput slot, the
/// stick and trigger response, and the button bound to each drive action. Bound from
/// MELVERIOPlugin.BindKeybinds right after the keyboard drive entries.
/// </summary>
internal static class DriveControllerConfig
{
    /// <summary>
    /// Every entry is keyed by this section plus its own key, so renaming it binds all entries
    /// afresh under a new section and previously saved values no longer load.
    /// </summary>
    private const string SectionName = "Drive & Record - Controller";

    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// 0 picks the first connected controller; 1..4 probe only that XInput slot.
    /// </summary>
    internal static ConfigEntry<int> Slot;
    internal static ConfigEntry<float> SteeringDeadZone;
    internal static ConfigEntry<float> LookDeadZone;
    internal static ConfigEntry<float> TriggerDeadZone;
    internal static ConfigEntry<float> SteeringCurve;
    internal static ConfigEntry<float> LookSpeed;
    internal static ConfigEntry<bool> InvertLookY;
    private static readonly Dictionary<DrivePadAction, ConfigEntry<DrivePadButton>> Buttons = new();

    /// <summary>
    /// Bumped whenever a button binding changes, so cached help text built from Label is rebuilt.
    /// </summary>
    internal static int BindingRevision { get; private set; }

    /// <summary>
    /// False until Bind has assigned Enabled.
    /// </summary>
    internal static bool Active => Enabled != null && Enabled.Value;

    /// <summary>
    /// The pad response from the bound entries; before Bind it is the built-in default.
    /// </summary>
    internal static DrivePadSettings Settings
    {
        get
        {
            // Bind assigns all six response entries in one pass, so checking SteeringDeadZone
            // alone shows whether Bind has run.
            if (SteeringDeadZone == null) return DrivePadSettings.Default;
            // A new value is built on each read, so a setting changed in the browser shows up on
            // the next read rather than in a copy taken earlier.
            return new DrivePadSettings
            {
                SteeringDeadZone = SteeringDeadZone.Value,
                LookDeadZone = LookDeadZone.Value,
                TriggerDeadZone = TriggerDeadZone.Value,
                SteeringCurve = SteeringCurve.Value,
                LookSpeed = LookSpeed.Value,
                InvertLookY = InvertLookY.Value
            };
        }
    }

    internal static void Bind(ConfigFile config)
    {
        // The entry defaults come from the same Default that Settings returns before Bind, so the
        // pad responds the same way before and after binding.
        DrivePadSettings defaults = DrivePadSettings.Default;
        Enabled = config.Bind(SectionName, "Enable Controller", true,
            "Read an XInput game controller while driving. The keyboard keeps working alongside it.");
        // The range keeps the slot within 0..4, the values the Slot field's description covers.
        Slot = config.Bind(SectionName, "Controller Slot", 0,
            new ConfigDescription("0 uses the first connected controller; 1-4 use only that controller slot.",
                new AcceptableValueRange<int>(0, 4)));
        SteeringDeadZone = config.Bind(SectionName, "Steering Dead Zone", defaults.SteeringDeadZone,
            new ConfigDescription("Left-stick travel ignored around centre.", new AcceptableValueRange<float>(0f, .9f)));
        LookDeadZone = config.Bind(SectionName, "Look Dead Zone", defaults.LookDeadZone,
            new ConfigDescription("Right-stick travel ignored around centre.", new AcceptableValueRange<float>(0f, .9f)));
        TriggerDeadZone = config.Bind(SectionName, "Trigger Dead Zone", defaults.TriggerDeadZone,
            new ConfigDescription("Trigger travel ignored before the pedals respond.", new AcceptableValueRange<float>(0f, .9f)));
        // The lower bound of 1 keeps the curve from going below linear.
        SteeringCurve = config.Bind(SectionName, "Steering Curve", defaults.SteeringCurve,
            new ConfigDescription("1 is linear; higher values soften small stick movements.", new AcceptableValueRange<float>(1f, 3f)));
        LookSpeed = config.Bind(SectionName, "Look Speed", defaults.LookSpeed,
            new ConfigDescription("Right-stick camera look speed in degrees per second.", new AcceptableValueRange<float>(10f, 360f)));
        InvertLookY = config.Bind(SectionName, "Invert Look Y", defaults.InvertLookY,
            "Invert the right stick's vertical look axis.");

        // Clearing first leaves only the eleven actions bound below in the dictionary. Any other
        // action finds no entry and resolves to None in Button.
        Buttons.Clear();
        BindButton(config, DrivePadAction.Handbrake, DrivePadButton.A);
        BindButton(config, DrivePadAction.ShiftUp, DrivePadButton.RightBumper);
        BindButton(config, DrivePadAction.ShiftDown, DrivePadButton.LeftBumper);
        BindButton(config, DrivePadAction.Camera, DrivePadButton.RightStick);
        BindButton(config, DrivePadAction.Setup, DrivePadButton.Menu);
        BindButton(config, DrivePadAction.Reset, DrivePadButton.Y);
        BindButton(config, DrivePadAction.Ignition, DrivePadButton.X);
        BindButton(config, DrivePadAction.Lights, DrivePadButton.DpadUp);
        BindButton(config, DrivePadAction.Record, DrivePadButton.DpadDown);
        BindButton(config, DrivePadAction.Hud, DrivePadButton.DpadLeft);
        BindButton(config, DrivePadAction.Exit, DrivePadButton.View);
        // Bind replaces every button entry, so it counts as a binding change for cached labels
        // too.
        BindingRevision++;
    }

    private static void BindButton(ConfigFile config, DrivePadAction action, DrivePadButton fallback)
    {
        // The key is the action's enum name plus " Button", for example "ShiftUp Button". The
        // value can combine several flags to form a chord.
        ConfigEntry<DrivePadButton> entry = config.Bind(SectionName, action + " Button", fallback,
            "Controller button for " + action + " while driving. Combine buttons to require a chord.");
        // Changes made later through the settings browser go through this event, which invalidates
        // help text built from Label.
        entry.SettingChanged += delegate { BindingRevision++; };
        Buttons[action] = entry;
    }

    /// <summary>
    /// The button bound to an action; None before Bind, which never matches a held button.
    /// </summary>
    internal static DrivePadButton Button(DrivePadAction action)
        => Buttons.TryGetValue(action, out ConfigEntry<DrivePadButton> entry) ? entry.Value : DrivePadButton.None;

    /// <summary>
    /// The short pad name of the bound button or chord, for example "LB" or "A + B".
    /// </summary>
    internal static string Label(DrivePadAction action)
    {
        DrivePadButton binding = Button(action);
        if (binding == DrivePadButton.None) return "Unbound";
        var names = new List<string>();
        // Walks the enum's values and names each flag fully contained in the binding. For
        // LeftBumper|B this gives the names "LB" and "B".
        foreach (DrivePadButton flag in Enum.GetValues(typeof(DrivePadButton)))
            if (flag != DrivePadButton.None && (binding & flag) == flag && !names.Contains(ButtonName(flag)))
                names.Add(ButtonName(flag));
        // The names come out in enum value order, so LeftBumper|B reads "LB + B" whichever order
        // the user picked the buttons in.
        return string.Join(" + ", names);
    }

    private static string ButtonName(DrivePadButton button)
    {
        switch (button)
        {
            case DrivePadButton.DpadUp: return "D-pad Up";
            case DrivePadButton.DpadDown: return "D-pad Down";
            case DrivePadButton.DpadLeft: return "D-pad Left";
            case DrivePadButton.DpadRight: return "D-pad Right";
            case DrivePadButton.LeftStick: return "LS click";
            case DrivePadButton.RightStick: return "RS click";
            case DrivePadButton.LeftBumper: return "LB";
            case DrivePadButton.RightBumper: return "RB";
            case DrivePadButton.B: return "B";
            // Buttons without a case here, such as A, Y, Menu and View, are shown by their enum
            // name.
            default: return button.ToString();
        }
    }
}
