/*
 * Runs a free-flying camera on the object it is attached to. While IsActive is set and no menu,
 * tracking tool or keyframe/demo controller claims the camera, each Update turns mouse, keyboard
 * and scroll input into a target yaw, pitch, roll, position and field of view. It then moves the
 * transform and camera toward those targets, either directly or with frame-rate-independent
 * exponential smoothing. Targets are seeded from the current transform on the first active frame,
 * so enabling never snaps. On deactivation the state is dropped and the original field of view can
 * be restored.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO;

public class MELVERIO : MonoBehaviour
{
    /// <summary>
    /// Switched from outside; Update compares it with _wasActive to catch the active-to-inactive
    /// edge once.
    /// </summary>
    public bool IsActive;

    // Movement State
    private bool _wasActive;
    /// <summary>
    /// Last frame's tracking flag, so the end of tracking is seen exactly once and the tracker's
    /// final pose is adopted.
    /// </summary>
    private bool _wasTracking;
    /// <summary>
    /// True for a frame when either mouse axis exceeds MouseLookInputEpsilon; while set, yaw
    /// rebasing is held off.
    /// </summary>
    private bool _hasMouseLookInput;

    // Camera and Rotation
    private const float MouseLookInputEpsilon = 0.001f;
    private Camera _camera;
    /// <summary>
    /// Captured unclamped when the freecam activates, so disabling or destroying it can put back
    /// the exact prior value.
    /// </summary>
    private float _originalFov;
    private float _targetFov;
    private float _smoothedFov;
    private bool _fovInitialized;
    private Vector3 _targetPosition;
    private Quaternion _targetRotation;
    /// <summary>
    /// Rotation is kept as Euler angles in degrees and rebuilt each frame, so pitch can be clamped
    /// and yaw shifted by whole turns.
    /// </summary>
    private float _targetYaw;
    private float _targetPitch;
    private float _targetRoll;
    private float _manualRoll; // Current roll from Z/C input
    private float _naturalRoll; // Current roll from mouse movement prediction
    private float _smoothedYaw;
    private float _smoothedPitch;
    private float _smoothedRoll;
    private Vector3 _smoothedPosition;
    private Quaternion _smoothedRotation;
    /// <summary>
    /// Cleared on deactivation, which forces the next active frame to reseed every target from the
    /// transform.
    /// </summary>
    private bool _smoothingInitialized;

    /// <summary>
    /// Initializes smoothing to current transform to avoid initial snap
    /// </summary>
    private void InitializeSmoothing()
    {
        _targetPosition = transform.position;

        var euler = transform.rotation.eulerAngles;
        // eulerAngles returns 0..360, so a pitch of 350 becomes -10 here; left at 350 it would hit
        // the ±89 clamp and snap to 89.
        _targetYaw = NormalizeAngle(euler.y);
        _targetPitch = NormalizeAngle(euler.x);
        // Capture the saved roll from the current camera as the Z/C manual roll baseline.
        _manualRoll = NormalizeAngle(euler.z);
        // Natural roll is recomputed from mouse input every frame, so it starts at zero.
        _naturalRoll = 0f;
        _targetRoll = _manualRoll;

        _smoothedYaw = _targetYaw;
        _smoothedPitch = _targetPitch;
        _smoothedRoll = _targetRoll;

        _targetRotation = Quaternion.Euler(_targetPitch, _targetYaw, _targetRoll);
        _smoothedRotation = _targetRotation;
        _smoothedPosition = _targetPosition;
        _hasMouseLookInput = false;
        _smoothingInitialized = true;
    }

    private void InitializeFov()
    {
        // Without a Camera component the FOV stages are skipped through _fovInitialized.
        _camera = GetComponent<Camera>();
        if (_camera == null)
        {
            _fovInitialized = false;
            return;
        }

        _originalFov = _camera.fieldOfView;
        // The target is clamped but _originalFov is not: with a camera at 90 and a max of 75, zoom
        // starts at 75 while 90 is kept for restoring.
        _targetFov = Mathf.Clamp(_camera.fieldOfView, MELVERIOPlugin.CameraMinFov.Value, MELVERIOPlugin.CameraMaxFov.Value);
        _smoothedFov = _targetFov;
        _fovInitialized = true;
    }

    public void AdoptExternalCameraPose()
    {
        // Called here when tracking ends and open to other code: reseeds all targets and smoothed
        // values from wherever the transform now is, and takes the camera's FOV as-is without
        // clamping.
        InitializeSmoothing();

        if (_camera == null) _camera = GetComponent<Camera>();
        if (_camera != null) _targetFov = _smoothedFov = _camera.fieldOfView;
    }

    [UsedImplicitly]
    public void Update()
    {
        // While these own input even deactivation handling is suspended, so all state freezes
        // until they let go.
        if (SPTMVMUI.PreferencesOwnInput || SPTVFXChoiceMenu.OwnsInput) return;
        if (!IsActive)
        {
            // Restore only on the active-to-inactive transition, so an inactive camera never
            // overwrites FOV each frame; "Reset FOV On Freecam Disable" off keeps the zoom.
            if (_wasActive && MELVERIOPlugin.CameraResetFovOnDisable.Value)
                RestoreOriginalFovImmediate();

            // Clearing these makes the next activation reseed from the current transform and
            // recapture the original FOV.
            _wasActive = false;
            _smoothingInitialized = false;
            _fovInitialized = false;
            _hasMouseLookInput = false;
            return;
        }

        if (!_wasActive || !_smoothingInitialized)
        {
            InitializeSmoothing();
            InitializeFov();
            _wasActive = true;
        }

        // Tracking moves the camera without this target, so the view it leaves is adopted when it
        // ends (untracked, stopped or the actor died) instead of snapping back.
        if (_wasTracking && !SPTVFXGameplayToolsController.IsTracking) AdoptExternalCameraPose();
        // Recorded before the input gate below, so tracking starting or stopping is noticed even
        // on frames that return early.
        _wasTracking = SPTVFXGameplayToolsController.IsTracking;

        // Don't process input when menu is open or tools are tracking
        if (SPTMVMUI.IsOverlayOpen || SPTVFXGameplayToolsController.IsTracking ||
            SPTVFXKeyframeController.BlockCameraInput || SPTVFXDemoController.BlockCameraInput ||
            SPTVFXDemoController.OwnsCamera)
            return;

        // Unscaled time keeps camera speed steady when the game's time scale is slowed or paused.
        var deltaTime = Time.unscaledDeltaTime;
        // Shift selects both the fast move speed and the fast zoom speed.
        var isFastMode = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        var movementSpeed = isFastMode ? MELVERIOPlugin.CameraFastMoveSpeed.Value : MELVERIOPlugin.CameraMoveSpeed.Value;

        // Rotation first so movement uses this frame's yaw and pitch; all targets are updated
        // before anything is applied.
        UpdateTargetRotation(deltaTime);
        UpdateTargetMovement(movementSpeed, deltaTime);
        UpdateTargetFov(isFastMode);
        ApplyCameraTransform(deltaTime);
        ApplyCameraFov(deltaTime);
    }

    /// <summary>
    /// Updates target rotation (yaw and pitch)
    /// </summary>
    private void UpdateTargetRotation(float deltaTime)
    {
        // Mouse input
        var mouseX = Input.GetAxis("Mouse X");
        var mouseY = Input.GetAxis("Mouse Y");
        _hasMouseLookInput = Mathf.Abs(mouseX) > MouseLookInputEpsilon ||
                             Mathf.Abs(mouseY) > MouseLookInputEpsilon;

        if (_hasMouseLookInput)
        {
            // Mouse axes are already per-frame deltas, so no deltaTime here; pitch is subtracted
            // because moving the mouse up must lower Euler X to look up, and ±89 stops the view
            // flipping over vertical.
            _targetYaw += mouseX * MELVERIOPlugin.CameraLookSensitivity.Value;
            _targetPitch -= mouseY * MELVERIOPlugin.CameraLookSensitivity.Value;
            _targetPitch = Mathf.Clamp(_targetPitch, -89f, 89f);
        }

        UpdateManualRoll(deltaTime);

        UpdateNaturalRoll(mouseX);

        // Example: manual roll 10 and natural roll -3 give a target roll of 7 degrees.
        _targetRoll = _manualRoll + _naturalRoll;
        _targetRotation = Quaternion.Euler(_targetPitch, _targetYaw, _targetRoll);
    }

    private void UpdateManualRoll(float deltaTime)
    {
        // Turning roll off zeroes the manual roll every frame rather than just hiding it.
        if (!MELVERIOPlugin.CameraAllowRoll.Value)
        {
            _manualRoll = 0f;
            return;
        }

        // IsDown fires only on the frame the key goes down.
        if (MELVERIOPlugin.ResetCameraRoll.Value.IsDown())
        {
            _manualRoll = 0f;
            return;
        }

        var rollInput = 0f;
        if (Input.GetKey(KeyCode.Z)) rollInput += 1f;
        // Holding Z and C together cancels to zero and leaves roll unchanged.
        if (Input.GetKey(KeyCode.C)) rollInput -= 1f;

        if (rollInput == 0f)
            return;

        // Degrees per second: a speed of 30 at 60 fps adds 0.5 per frame; the sum is not wrapped.
        _manualRoll += rollInput * MELVERIOPlugin.CameraRollSpeed.Value * deltaTime;
    }

    /// <summary>
    /// Not accumulated: it is set fresh from this frame's mouseX, so it drops back to zero as soon
    /// as the mouse stops, eased only by smoothing.
    /// </summary>
    private void UpdateNaturalRoll(float mouseX)
    {
        if (!MELVERIOPlugin.CameraNaturalRoll.Value)
        {
            _naturalRoll = 0f;
            return;
        }

        // Roll in opposite direction of movement (banking effect)
        // Positive mouseX (moving right) -> negative roll (tilt left/anti-clockwise)
        // Negative mouseX (moving left) -> positive roll (tilt right/clockwise)
        var normalizedMouseX = -Mathf.Clamp(mouseX, -1f, 1f);
        // Example: mouseX 0.5 with an amount of 10 gives -5 degrees; mouseX 3 is clamped to 1 and
        // gives -10.
        _naturalRoll = normalizedMouseX * MELVERIOPlugin.CameraNaturalRollAmount.Value;
    }

    private void UpdateTargetMovement(float movementSpeed, float deltaTime)
    {
        var moveDir = Vector3.zero;
        // Despite the name this includes pitch, so W flies where the camera looks, up or down;
        // roll is left out so strafing ignores camera tilt.
        var yawRotation = Quaternion.Euler(_targetPitch, _targetYaw, 0f);

        // WASD movement (world-relative pitch, local-relative yaw)
        if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow))
            moveDir += -(yawRotation * Vector3.right);

        if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow))
            moveDir += (yawRotation * Vector3.right);

        if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow))
            moveDir += (yawRotation * Vector3.forward);

        if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow))
            moveDir += -(yawRotation * Vector3.forward);

        // Height movement (world-relative) - configurable via toggle
        if (MELVERIOPlugin.CameraHeightMovement.Value)
        {
            // Q/E move along the camera's pitched up axis, while R/F and PageUp/PageDown use world
            // up.
            if (Input.GetKey(KeyCode.Q)) moveDir += (yawRotation * Vector3.up);

            if (Input.GetKey(KeyCode.E)) moveDir += -(yawRotation * Vector3.up);

            if (Input.GetKey(KeyCode.R) || Input.GetKey(KeyCode.PageUp)) moveDir += Vector3.up;

            if (Input.GetKey(KeyCode.F) || Input.GetKey(KeyCode.PageDown)) moveDir += -Vector3.up;
        }

        // Normalize diagonal movement
        if (moveDir.sqrMagnitude > 1f)
            moveDir.Normalize();

        // Example: speed 5 at deltaTime 0.02 moves 0.1 units this frame.
        _targetPosition += moveDir * (movementSpeed * deltaTime);
    }

    private void UpdateTargetFov(bool fastMode)
    {
        if (_camera == null || !_fovInitialized) return;

        // The reset key works even when scroll zoom is turned off.
        if (MELVERIOPlugin.ResetCameraFov.Value.IsDown())
        {
            ResetFovToConfiguredDefault();
            return;
        }

        if (!MELVERIOPlugin.CameraUseFovZoom.Value)
            return;

        var scroll = Input.GetAxis("Mouse ScrollWheel");
        if (scroll == 0f)
            return;

        var zoomSpeed = fastMode
            ? MELVERIOPlugin.CameraFastFovZoomSpeed.Value
            : MELVERIOPlugin.CameraFovZoomSpeed.Value;

        // Scrolling up narrows the view: scroll 0.1 at speed 20 lowers the target by 2 degrees
        // before clamping.
        _targetFov -= scroll * zoomSpeed;
        _targetFov = Mathf.Clamp(_targetFov, MELVERIOPlugin.CameraMinFov.Value, MELVERIOPlugin.CameraMaxFov.Value);
    }

    /// <summary>
    /// Applies position and rotation with optional smoothing
    /// </summary>
    private void ApplyCameraTransform(float deltaTime)
    {
        // Smoothed values track the targets here so turning smoothing on later starts without a
        // jump.
        if (!MELVERIOPlugin.CameraUseSmoothing.Value)
        {
            // Direct movement without smoothing
            transform.SetPositionAndRotation(_targetPosition, _targetRotation);
            _smoothedPosition = _targetPosition;
            _smoothedYaw = _targetYaw;
            _smoothedPitch = _targetPitch;
            _smoothedRoll = _targetRoll;
            _smoothedRotation = _targetRotation;
            RebaseYawIfNeeded();
            return;
        }

        // Smooth movement and rotation
        var positionSmoothing = MELVERIOPlugin.CameraMovementSmoothingAmt.Value;
        var rotationSmoothing = MELVERIOPlugin.CameraRotationSmoothingAmt.Value;

        // 1 - exp(-k·dt) makes smoothing frame-rate independent: two steps of dt equal one step of
        // 2·dt. Example: k 10 at 1/60 s gives a blend of about 0.154.
        var positionBlend = 1f - Mathf.Exp(-positionSmoothing * deltaTime);
        var rotationBlend = 1f - Mathf.Exp(-rotationSmoothing * deltaTime);

        _smoothedPosition = Vector3.Lerp(_smoothedPosition, _targetPosition, positionBlend);

        // Raw angles are lerped rather than quaternions slerped, so a multi-turn mouse sweep plays
        // out as full turns instead of the shortest path.
        _smoothedYaw = Mathf.Lerp(_smoothedYaw, _targetYaw, rotationBlend);
        _smoothedPitch = Mathf.Lerp(_smoothedPitch, _targetPitch, rotationBlend);
        _smoothedRoll = Mathf.Lerp(_smoothedRoll, _targetRoll, rotationBlend);
        _smoothedRotation = Quaternion.Euler(_smoothedPitch, _smoothedYaw, _smoothedRoll);

        transform.SetPositionAndRotation(_smoothedPosition, _smoothedRotation);
        // Runs after the transform is set; a whole-turn shift leaves the applied orientation
        // unchanged.
        RebaseYawIfNeeded();
    }

    private void ApplyCameraFov(float deltaTime)
    {
        if (_camera == null || !_fovInitialized) return;

        if (!MELVERIOPlugin.CameraUseFovSmoothing.Value)
        {
            _camera.fieldOfView = _targetFov;
            _smoothedFov = _targetFov;
            return;
        }

        var fovSmoothing = MELVERIOPlugin.CameraFovSmoothingAmt.Value;
        // Same exponential blend as the transform, with its own rate.
        var fovBlend = 1f - Mathf.Exp(-fovSmoothing * deltaTime);
        _smoothedFov = Mathf.Lerp(_smoothedFov, _targetFov, fovBlend);
        _camera.fieldOfView = _smoothedFov;
    }

    private void ResetFovToConfiguredDefault()
    {
        if (_camera == null) _camera = GetComponent<Camera>();
        if (_camera == null) return;

        var defaultFov = Mathf.Clamp(
            MELVERIOPlugin.CameraDefaultFov.Value,
            MELVERIOPlugin.CameraMinFov.Value,
            MELVERIOPlugin.CameraMaxFov.Value
        );

        // Target, smoothed value and camera are set together so the reset snaps instead of easing.
        _targetFov = defaultFov;
        _smoothedFov = defaultFov;
        _camera.fieldOfView = defaultFov;
    }

    private void RestoreOriginalFovImmediate()
    {
        if (_camera == null) _camera = GetComponent<Camera>();
        if (_camera == null) return;

        _targetFov = _originalFov;
        _smoothedFov = _originalFov;
        _camera.fieldOfView = _originalFov;
    }

    /// <summary>
    /// Rebases yaw by 360 degrees if it goes too far, preventing floating point precision issues
    /// </summary>
    private void RebaseYawIfNeeded()
    {
        // Only rebase when mouse movement isn't actively driving yaw this frame.
        if (_hasMouseLookInput) return;

        // Shift yaw by whole turns so it stays near 0
        var yawOffset = Mathf.Floor((_smoothedYaw + 180f) / 360f) * 360f;
        if (Mathf.Approximately(yawOffset, 0f)) return;

        // Target and smoothed yaw shift by the same amount, so the gap being smoothed is kept.
        _targetYaw -= yawOffset;
        _smoothedYaw -= yawOffset;

        // Rebuild target and smoothed rotations with new yaw
        _targetRotation = Quaternion.Euler(_targetPitch, _targetYaw, _targetRoll);
        // Rebuilt so the stored rotations match the shifted angles; these describe the same
        // orientation as before.
        _smoothedRotation = Quaternion.Euler(_smoothedPitch, _smoothedYaw, _smoothedRoll);
    }

    /// <summary>
    /// Normalizes an angle to be between -180 and +180 degrees
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        while (angle > 180f) angle -= 360f;

        while (angle < -180f) angle += 360f;

        // Example: 540 becomes 180 and -190 becomes 170; the result lies in [-180, 180].
        return angle;
    }

    [UsedImplicitly]
    private void OnDestroy()
    {
        // Restores only if the freecam ever ran or found its camera.
        if (_fovInitialized || _wasActive)
            RestoreOriginalFovImmediate();
    }
}
