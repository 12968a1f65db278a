using Comfort.Common;
using EFT.UI;
using JetBrains.Annotations;
using UnityEngine;

namespace QUADENIA.MELVERIO;

/// <summary>
/// Added to the GameWorld object by FreecamPatch when a raid starts. Reads the freecam keys the
/// plug-in binds and switches the MELVERIO fly camera on the main camera on and off. While it is
/// active, ForceSetCameraPositionPatch keeps the game from moving the camera back to the player.
/// </summary>
public class FreecamController : MonoBehaviour
{
    private Camera _camera;
    private MELVERIO _freecam;
    private bool _hasLastPose;
    private Vector3 _lastPosition;
    private Quaternion _lastRotation;
    private GameObject _hiddenUi;
    private bool _hiddenUiWasActive;

    /// <summary>
    /// True from ToggleCamera on until the camera is turned off again; the camera keeps the freecam
    /// perspective even while its controls are handed back to the player.
    /// </summary>
    public bool IsFreecamActive { get; private set; }

    /// <summary>
    /// Set by the Toggle UI key. The game HUD and the plug-in's diagnostics hide while it is true.
    /// </summary>
    public bool IsUiHidden { get; private set; }

    [UsedImplicitly]
    private void Update()
    {
        // A camera destroyed under the freecam (scene change, replay teardown) ends the session.
        if (IsFreecamActive && (_camera == null || _freecam == null))
            ForceDisableFreecam();

        if (ShortcutInput.Down(MELVERIOPlugin.ToggleFreecamMode.Value))
            ToggleCamera();

        if (ShortcutInput.Down(MELVERIOPlugin.ToggleUi.Value))
            ToggleUi();

        if (!IsFreecamActive)
            return;

        if (ShortcutInput.Down(MELVERIOPlugin.ToggleFreecamControls.Value))
        {
            // The camera stays detached; only its input goes back to the player and returns on the
            // next press.
            _freecam.IsActive = !_freecam.IsActive;
            if (_freecam.IsActive)
                _freecam.AdoptExternalCameraPose();
        }

        if (ShortcutInput.Down(MELVERIOPlugin.TeleportToCamera.Value))
            SPTVFXGameplayToolsController.TeleportLocalPlayer(_camera.transform.position);

        if (ShortcutInput.Down(MELVERIOPlugin.ToggleSmoothing.Value))
            MELVERIOPlugin.CameraUseSmoothing.Value = !MELVERIOPlugin.CameraUseSmoothing.Value;
    }

    /// <summary>
    /// Private on purpose: the demo controller reaches it by reflection to start a replay freecam.
    /// </summary>
    private void ToggleCamera()
    {
        if (IsFreecamActive)
        {
            DisableFreecam();
            return;
        }

        Camera camera = Camera.main;
        if (camera == null)
        {
            MELVERIOPlugin.Logger.LogWarning("SPTVFX freecam: no main camera to take over.");
            return;
        }

        _camera = camera;
        _freecam = camera.GetComponent<MELVERIO>() ?? camera.gameObject.AddComponent<MELVERIO>();
        // The remembered pose is put on the camera before MELVERIO captures its starting pose.
        if (MELVERIOPlugin.CameraRememberLastPosition.Value && _hasLastPose)
            camera.transform.SetPositionAndRotation(_lastPosition, _lastRotation);
        _freecam.IsActive = true;
        _freecam.AdoptExternalCameraPose();
        IsFreecamActive = true;
    }

    /// <summary>
    /// Turns the freecam off from outside, for example when a replay ends or a leaked freecam is
    /// found at raid entry. Does nothing when it is already off.
    /// </summary>
    public void ForceDisableFreecam()
    {
        if (IsFreecamActive)
            DisableFreecam();
    }

    private void DisableFreecam()
    {
        if (_camera != null)
        {
            _lastPosition = _camera.transform.position;
            _lastRotation = _camera.transform.rotation;
            _hasLastPose = true;
        }

        // MELVERIO puts the FOV back on its next inactive frame; the game takes over the
        // position as soon as the camera patch lets it through again.
        if (_freecam != null)
            _freecam.IsActive = false;
        IsFreecamActive = false;
    }

    private void ToggleUi()
    {
        if (IsUiHidden)
        {
            if (_hiddenUi != null)
                _hiddenUi.SetActive(_hiddenUiWasActive);
            _hiddenUi = null;
            IsUiHidden = false;
            return;
        }

        _hiddenUi = Singleton<CommonUI>.Instance?.EftBattleUIScreen?.gameObject;
        if (_hiddenUi != null)
        {
            _hiddenUiWasActive = _hiddenUi.activeSelf;
            _hiddenUi.SetActive(false);
        }
        IsUiHidden = true;
    }

    [UsedImplicitly]
    private void OnDestroy()
    {
        ForceDisableFreecam();
        if (IsUiHidden)
            ToggleUi();
        if (ReferenceEquals(MELVERIOPlugin.FreecamControllerInstance, this))
            MELVERIOPlugin.FreecamControllerInstance = null;
    }
}
