// Stands in for the game's interface pieces the plug-in touches: the preloader (loading status and error screen),
// notifications, the raid timer panels, the console screen's command translation, the battle UI screen and the
// hard-coded interface settings. Nothing is drawn: each keeps the state it is given.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Comfort.Common;
using EFT.InputSystem;
using TMPro;
using UnityEngine;

namespace EFT.InputSystem
{
    public enum ECommand { None, Console, Escape, ToggleInventory, Jump, ToggleDuck, Prone, NextWalkPose }

    /// <summary>A node of the game's input tree: it turns commands into actions.</summary>
    public abstract class InputNode : MonoBehaviour
    {
        public enum ETranslateResult { Ignore, Block, BlockAll }

        public abstract ETranslateResult TranslateCommand(ECommand command);
    }
}

namespace EFT.UI
{
    /// <summary>The loading screen of the game with its status and error screen.</summary>
    public class PreloaderUI : Comfort.Common.MonoBehaviourSingleton<PreloaderUI>
    {
        public bool LoaderShown { get; private set; }
        public string ErrorHeader { get; private set; }
        public string ErrorMessage { get; private set; }
        private Action _errorClosed;

        public void SetLoaderStatus(bool shown)
        {
            LoaderShown = shown;
        }

        public void ShowErrorScreen(string header, string message, Action closeManuallyCallback = null)
        {
            ErrorHeader = header;
            ErrorMessage = message;
            _errorClosed = closeManuallyCallback;
        }

        public void CloseErrorScreen()
        {
            ErrorHeader = null;
            ErrorMessage = null;
            Action closed = _errorClosed;
            _errorClosed = null;
            closed?.Invoke();
        }
    }

    /// <summary>The in-game console: it keeps the console command for itself while open.</summary>
    public class ConsoleScreen : InputNode
    {
        public bool IsOpen { get; private set; }
        public readonly List<string> Log = new List<string>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ETranslateResult TranslateCommand(ECommand command)
        {
            if (command == ECommand.Console)
            {
                IsOpen = !IsOpen;
                return ETranslateResult.BlockAll;
            }
            return IsOpen ? ETranslateResult.Block : ETranslateResult.Ignore;
        }
    }

    /// <summary>The raid screen with its HUD.</summary>
    public class EftBattleUIScreen : MonoBehaviour
    {
    }

    /// <summary>The common interface of the game.</summary>
    public class CommonUI : MonoBehaviour
    {
        public EftBattleUIScreen EftBattleUIScreen;
    }

    /// <summary>Fixed interface and camera settings of the game.</summary>
    public class EFTHardSettings : MonoBehaviour
    {
        public static EFTHardSettings Instance { get; private set; }
        public float CameraFov = 75f;

        private void Awake()
        {
            Instance = this;
        }
    }
}

namespace EFT.UI.BattleTimer
{
    /// <summary>A panel that shows the raid time left.</summary>
    public class TimerPanel : MonoBehaviour
    {
        protected TimeSpan TimeSpan;
        public TextMeshProUGUI TimerText;
        public GameTimer Timer;

        /// <summary>Shows the time left of the raid timer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTimer()
        {
            if (Timer == null)
                return;
            TimeSpan = Timer.TimeLeft;
            if (TimerText != null)
                TimerText.text = TimeSpan.ToString(@"hh\:mm\:ss");
        }

        private void Update()
        {
            UpdateTimer();
        }
    }

    /// <summary>The raid's main timer panel.</summary>
    public class MainTimerPanel : TimerPanel
    {
    }
}

namespace EFT.Communications
{
    public enum ENotificationDurationType { Default, Short, Long, Infinite }
    public enum ENotificationIconType { Default, Alert, Note, Quest, Achievement, WishlistQuest }

    /// <summary>The notifications shown at the screen corner; the shown ones are kept and printed to stdout.</summary>
    public static class NotificationManager
    {
        public sealed class Notification
        {
            public string Message;
            public bool Warning;
            public ENotificationDurationType Duration;
            public ENotificationIconType Icon;
            public Color TextColor;
        }

        public static readonly List<Notification> Shown = new List<Notification>();

        public static void DisplayMessageNotification(string message, ENotificationDurationType duration = ENotificationDurationType.Default,
            ENotificationIconType iconType = ENotificationIconType.Default, Color? textColor = null)
        {
            Shown.Add(new Notification { Message = message, Duration = duration, Icon = iconType, TextColor = textColor ?? Color.white });
            System.Console.WriteLine("[Notification] " + message);
        }

        public static void DisplayWarningNotification(string message, ENotificationDurationType duration = ENotificationDurationType.Default)
        {
            Shown.Add(new Notification { Message = message, Warning = true, Duration = duration, Icon = ENotificationIconType.Alert, TextColor = Color.yellow });
            System.Console.WriteLine("[Notification] Warning: " + message);
        }
    }
}
