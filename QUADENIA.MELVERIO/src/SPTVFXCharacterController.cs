/*
 * Each LateUpdate, replaces the main player's first-person camera FOV with the configured value
 * clamped to 1..120. The first time it touches a given camera it remembers that camera's original
 * FOV, and it writes that value back when the setting is turned off or the component is destroyed.
 * While freecam is active or the view is not first person, the camera is left as it is without
 * restoring anything.
 */
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using JetBrains.Annotations;
using UnityEngine;

namespace QUADENIA.MELVERIO;

public class SPTVFXCharacterController : MonoBehaviour
{
    private Camera _camera;
    private float _originalFov;
    private bool _hasAppliedFov;

    [UsedImplicitly]
    private void LateUpdate()
    {
        Player player = Singleton<GameWorld>.Instance?.MainPlayer;
        // With no player, the remembered camera is forgotten without its FOV being written back.
        if (player == null)
        {
            ResetState();
            return;
        }

        if (MELVERIOPlugin.FreecamControllerInstance != null && MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive
            || player.PointOfView != EPointOfView.FirstPerson)
        {
            return;
        }

        if (!MELVERIOPlugin.CharacterUseCustomFov.Value)
        {
            RestoreOriginalFov();
            return;
        }

        PlayerCameraController cameraController = player.GetComponent<PlayerCameraController>();
        Camera camera = cameraController?.Camera;
        if (camera == null)
            return;

        // The original FOV is captured once per camera, so later frames never record the already
        // overridden value as the original. A new camera, such as one after a respawn, records its
        // own.
        if (_camera != camera || !_hasAppliedFov)
        {
            _camera = camera;
            _originalFov = camera.fieldOfView;
            _hasAppliedFov = true;
        }

        _camera.fieldOfView = Mathf.Clamp(MELVERIOPlugin.CharacterFov.Value, 1.0f, 120.0f);
    }
    private void RestoreOriginalFov()
    {
        if (_hasAppliedFov && _camera != null)
            _camera.fieldOfView = _originalFov;
        ResetState();
    }
    private void ResetState()
    {
        _camera = null;
        _hasAppliedFov = false;
    }
    [UsedImplicitly]
    private void OnDestroy()
    {
        RestoreOriginalFov();
    }
}
