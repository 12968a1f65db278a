/*
 * Exports the loaded replay as an MP4 and hosts the replay inside the current raid.
 * ExportVideoCoroutine advances the timeline one fixed capture step per frame, writes each frame
 * as a numbered PNG, and can record the mix through Unity's AudioRenderer into a WAV file, then
 * runs FFmpeg to encode both. It changes shared state (time scale, capture framerate, playhead,
 * camera aspect, audio routing flag) and puts it all back in its finally block. The range-bar
 * handlers edit the project's export StartTime/EndTime, then call MarkProjectEdited,
 * EnsureExportRange and UpdateExportWindow in that order, so every edit is clamped to the recorded
 * duration and kept at least one frame long.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.Interactive;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

public sealed partial class SPTVFXDemoController : MonoBehaviour
{
    /// <summary>
    /// Only these names reach FFmpeg's -preset argument; the configured value is trimmed and
    /// lowercased first, so " Fast " matches "fast", and anything else falls back to "medium".
    /// </summary>
    private static readonly string[] ExportPresets =
    {
        "ultrafast", "superfast", "veryfast", "faster", "fast", "medium", "slow", "slower", "veryslow", "placebo"
    };

    // This captures the already rendered demo scene into an offline FFmpeg pipeline: seek is deterministic, then each
    // requested output time renders exactly one 1 / captureFramerate step rather than following wall-clock delta time.
    private IEnumerator ExportVideoCoroutine(string ffmpeg)
    {
        CancelCameraNavigation(true);
        _exporting = true;
        StopPlayback(false);
        // These originals are saved so the finally block can restore them whether the export
        // completes, stops early through yield break, or throws.
        float originalPlayhead = _playhead;
        float originalScale = Time.timeScale;
        float originalPlaybackSpeed = _playbackSpeed;
        int originalCaptureFramerate = Time.captureFramerate;
        // ??= stores new settings on the project itself, so the name fix and rounded time scale
        // below are written back into the project.
        DemoExportSettings export = _project.Export ??= new DemoExportSettings();
        if (string.IsNullOrWhiteSpace(export.OutputName))
        {
            export.OutputName = "demo_export.mp4";
        }
        // The range is normalised before it is read, so StartTime and EndTime are already inside
        // the recorded duration here.
        EnsureExportRange();

        int width = Mathf.Clamp(export.Width, 640, 7680);
        int height = Mathf.Clamp(export.Height, 360, 4320);
        int frameRate = Mathf.Clamp(export.FrameRate, 24, 120);
        // Time scale is rounded to one decimal and written back so the UI shows the value actually
        // used, e.g. 0.73 becomes 0.7 and 0.04 rounds to 0 and is clamped to 0.1.
        float exportTimeScale = Mathf.Clamp(Mathf.Round(export.TimeScale * 10f) / 10f, 0.1f, 2f);
        export.TimeScale = exportTimeScale;
        int crf = Mathf.Clamp(export.Crf, 10, 30);
        string preset = string.IsNullOrWhiteSpace(export.Preset) ? "medium" : export.Preset.Trim().ToLowerInvariant();
        if (Array.IndexOf(ExportPresets, preset) < 0) preset = "medium";
        float exportStart = Mathf.Clamp(export.StartTime, 0f, Mathf.Max(0f, _project.Duration));
        float exportEnd = GetExportEndTime(export);
        // Worked example: start 10 s, end 20 s, scale 0.5, 30 fps gives 10 s of source, 20 s of
        // output and 600 frames; each duration is kept at least one frame long.
        float exportSourceDuration = Mathf.Max(1f / frameRate, exportEnd - exportStart);
        float exportDuration = Mathf.Max(1f / frameRate, exportSourceDuration / exportTimeScale);
        int frameCount = Mathf.Max(1, Mathf.CeilToInt(exportDuration * frameRate));
        string folder = Path.Combine(ProjectDirectory, "Exports", Sanitize(_project.ProjectName));
        // A timestamped frame folder keeps repeated exports from overwriting each other's frames,
        // and the folder is kept whenever the export does not finish.
        string frameDirectory = Path.Combine(folder, "frames_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(frameDirectory);
        string audioPath = Path.Combine(frameDirectory, "replay_audio.wav");
        Camera camera = Camera.main;
        RenderTexture previousTarget = camera != null ? camera.targetTexture : null;
        RenderTexture renderTexture = null;
        Texture2D texture = null;
        ExportFrameCapture frameCapture = null;
        WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
        bool audioCaptureStarted = false;
        FileStream audioStream = null;
        BinaryWriter audioWriter = null;
        int audioDataBytes = 0;
        int audioChannels = GetAudioChannelCount(AudioSettings.speakerMode);
        int audioSampleRate = Mathf.Max(8000, AudioSettings.outputSampleRate);
        bool success = false;
        // Any extension in OutputName is dropped, so the file written is always .mp4.
        string output = Path.Combine(folder, Sanitize(Path.GetFileNameWithoutExtension(export.OutputName)) + ".mp4");

        try
        {
            // With captureFramerate set, Unity advances game time by a fixed step of timeScale /
            // frameRate per rendered frame, however long each frame takes in real time.
            Time.captureFramerate = frameRate;
            Time.timeScale = exportTimeScale;
            _playbackSpeed = exportTimeScale;

            // The render target may be smaller than the requested size; the FFmpeg scale filter
            // below resizes frames to the requested width and height.
            GetSafeExportCaptureSize(width, height, out int captureWidth, out int captureHeight);
            if (camera != null)
            {
                // The aspect is forced to match the capture buffer and is undone by ResetAspect in
                // the finally block.
                camera.aspect = (float)captureWidth / captureHeight;
            }

            renderTexture = new RenderTexture(captureWidth, captureHeight, 24, RenderTextureFormat.ARGB32);
            renderTexture.Create();
            texture = new Texture2D(captureWidth, captureHeight, TextureFormat.RGB24, false);
            frameCapture = new ExportFrameCapture(camera, captureWidth, captureHeight);
            if (export.IncludeAudio)
            {
                try
                {
                    // AudioRenderer.Start returns false when Unity refuses offline capture, and
                    // _routeExportAudioActive mirrors that result for the route-audio code.
                    audioCaptureStarted = AudioRenderer.Start();
                    _routeExportAudioActive = audioCaptureStarted;
                    if (audioCaptureStarted)
                    {
                        audioStream = new FileStream(audioPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                        audioWriter = new BinaryWriter(audioStream);
                        // This writes a header that declares zero data bytes; it is rewritten with
                        // the real size after the frame loop, once the total is known.
                        WriteWaveHeader(audioWriter, audioSampleRate, audioChannels, 0);
                        DemoLog("offline export audio capture started | rate=" + audioSampleRate + " | channels=" + audioChannels);
                    }
                    else
                    {
                        DemoWarn("Unity AudioRenderer refused offline capture; export will contain video only");
                    }
                }
                catch (Exception audioEx)
                {
                    // A failure while opening audio only makes the export video-only; the stream
                    // and writer are disposed here so nothing below writes to them.
                    audioCaptureStarted = false;
                    _routeExportAudioActive = false;
                    audioWriter?.Dispose();
                    audioStream?.Dispose();
                    audioWriter = null;
                    audioStream = null;
                    DemoWarn("offline export audio unavailable: " + audioEx.Message);
                }
            }
            // On frame 0 the playhead equals exportStart, so the first window given to PlayEvents
            // begins 1 ms earlier; when exportStart is 0 the window is just 0 to 0.
            float previousExportEventTime = Mathf.Max(0f, exportStart - 0.001f);
            for (int frame = 0; frame < frameCount && camera != null; frame++)
            {
                // This check runs before each frame; yield break jumps to the finally block, so
                // state is restored, PNGs already written stay on disk and FFmpeg is not run.
                if (!SPTVFXReplayVisibility.CaptureHeadroomAvailable())
                {
                    DemoWarn("export safety stop: low memory headroom | frames retained at " + frameDirectory);
                    RefreshAll("Export stopped for memory safety; existing frames retained at " + frameDirectory);
                    ShowEditorNotification("Export stopped: low memory headroom. Existing frames were kept.", true);
                    yield break;
                }

                float t = (float)frame / frameRate;
                // The playhead comes from the frame index, not from summed delta time, so it
                // cannot drift; Min stops the last rounded-up frame from going past exportEnd.
                // With the example above, frame 599 lands at 19.983 s.
                _playhead = Mathf.Min(exportEnd, exportStart + t * exportTimeScale);
                ApplyReplayWorldFrame();
                ApplyTimeline();
                // Each call's window ends where the next one starts, so the span from exportStart
                // to the last playhead reaches PlayEvents without gaps.
                PlayEvents(previousExportEventTime, _playhead);
                previousExportEventTime = _playhead;
                ApplyViewerCamera();
                ApplyCameraRig(camera);
                // The loop waits on both preparation steps before capturing, so the frame shows
                // their finished state.
                yield return SPTVFXReplayVisibility.PrepareDeletedOpeningExport();
                yield return ScreenMediaRuntime.PrepareExportFrame();
                // A media preparation error ends the export at this frame; the finally block
                // restores state and no encoding is run.
                if (ScreenMediaRuntime.ExportError != null)
                {
                    ShowEditorNotification(ScreenMediaRuntime.ExportError, true);
                    yield break;
                }

                // Capture waits for end of frame so this frame's rendering is finished before the
                // pixels are read.
                yield return endOfFrame;
                frameCapture.Capture(renderTexture, texture);
                // Six-digit zero-padded names starting at 0 match the frame_%06d.png input pattern
                // that FFmpeg reads in sequence.
                File.WriteAllBytes(Path.Combine(frameDirectory, "frame_" + frame.ToString("D6") + ".png"), texture.EncodeToPNG());

                // Synchronous PNG encoding can be slower than one frame, while Unity's native renderer retains only its
                // current sample queue. Drain it after each image so audio remains keyed to the same capture cadence.
                if (audioCaptureStarted && audioWriter != null)
                {
                    UpdateRouteAudio();
                    // The sample count is per channel for one capture step, e.g. 48000 Hz at 30
                    // fps is about 1600, so the buffer holds samples × channels interleaved
                    // floats.
                    int samples = AudioRenderer.GetSampleCountForCaptureFrame();
                    if (samples > 0)
                    {
                        using (NativeArray<float> mix = new NativeArray<float>(samples * audioChannels, Allocator.Temp, NativeArrayOptions.ClearMemory))
                        {
                            if (AudioRenderer.Render(mix))
                            {
                                for (int i = 0; i < mix.Length; i++)
                                {
                                    // Floats become signed 16-bit PCM, and the clamp keeps the
                                    // cast from overflowing: 1.2 gives 32767, and 0.5 gives
                                    // 16383.5, which RoundToInt takes to 16384.
                                    short pcm = (short)Mathf.RoundToInt(Mathf.Clamp(mix[i], -1f, 1f) * 32767f);
                                    audioWriter.Write(pcm);
                                    // Two bytes per written sample; this total is the data size in
                                    // the final WAV header.
                                    audioDataBytes += 2;
                                }
                            }
                        }
                    }
                }
                // Status text and time display update only every tenth frame, starting with frame
                // 0, to keep UI work out of most captured frames.
                if (frame % 10 == 0)
                {
                    if (_status != null) _status.text = "exporting frames " + (frame + 1) + " / " + frameCount + "  (" + FormatTime(_playhead) + " @ " + exportTimeScale.ToString("0.0") + "x)";
                    RefreshTimeOnly();
                }
            }

            // Audio is stopped before the header rewrite so no more samples are queued; the flag
            // is cleared so the finally block does not stop it a second time.
            if (audioCaptureStarted)
            {
                try
                {
                    AudioRenderer.Stop();
                }
                catch (Exception audioStopException)
                {
                    DemoWarn("offline export audio stop failed: " + audioStopException.Message);
                }
                audioCaptureStarted = false;
                _routeExportAudioActive = false;
                StopRouteAudio();
            }
            if (audioWriter != null)
            {
                audioWriter.Flush();
                // BinaryWriter writes at the stream position, so seeking to 0 makes the second
                // header overwrite the first 44 bytes in place.
                audioStream.Seek(0, SeekOrigin.Begin);
                WriteWaveHeader(audioWriter, audioSampleRate, audioChannels, audioDataBytes);
                audioWriter.Dispose();
                audioStream.Dispose();
                audioWriter = null;
                audioStream = null;
                DemoLog("offline export audio capture complete | bytes=" + audioDataBytes + " | path=" + audioPath);
            }

            // 44 bytes is the header size from WriteWaveHeader, so audio is used only when samples
            // were actually written after it.
            bool hasAudio = File.Exists(audioPath) && new FileInfo(audioPath).Length > 44 && audioDataBytes > 0;
            string audioInput = hasAudio ? " -i \"" + audioPath + "\"" : string.Empty;
            // -shortest ends the output at the shorter of the video and audio streams.
            string audioCodec = hasAudio ? " -c:a aac -b:a 192k -shortest" : string.Empty;
            // -y overwrites an existing output, lanczos scaling produces the requested size from
            // the capture size, and yuv420p with +faststart gives a widely playable MP4.
            string arguments = "-y -framerate " + frameRate + " -i \"" + Path.Combine(frameDirectory, "frame_%06d.png") + "\"" + audioInput +
                               " -vf \"scale=" + width + ":" + height + ":flags=lanczos\" -c:v libx264 -preset " + preset +
                               " -crf " + crf + " -pix_fmt yuv420p" + audioCodec + " -movflags +faststart \"" + output + "\"";
            // Standard error is redirected because FFmpeg writes its log there; reading it
            // asynchronously keeps the pipe from filling and stalling the process.
            ProcessStartInfo start = new ProcessStartInfo(ffmpeg, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            StringBuilder ffmpegLog = new StringBuilder();
            Process process = new Process { StartInfo = start };
            process.ErrorDataReceived += (sender, eventArgs) =>
            {
                if (!string.IsNullOrEmpty(eventArgs.Data))
                {
                    ffmpegLog.AppendLine(eventArgs.Data);
                }
            };
            if (_status != null) _status.text = "encoding video with FFmpeg...";
            process.Start();
            process.BeginErrorReadLine();
            // Polling with yield return null lets Unity keep running frames while FFmpeg encodes.
            while (!process.HasExited)
            {
                yield return null;
            }
            // After exit, WaitForExit with no timeout also waits for the asynchronous stderr
            // handler to finish, so the log is complete before it is read.
            process.WaitForExit();
            success = process.ExitCode == 0;
            string error = success ? string.Empty : ffmpegLog.ToString();
            process.Dispose();

            if (success)
            {
                // Frames are deleted only after a successful encode, and a deletion error is
                // ignored so it cannot turn success into failure.
                try { Directory.Delete(frameDirectory, true); } catch { }
                long outputBytes = File.Exists(output) ? new FileInfo(output).Length : 0L;
                // Bitrate uses the output duration, e.g. 30,000,000 bytes over 20 s gives
                // 30,000,000 × 8 / 20 / 1000 = 12000 kbps.
                float outputBitrateKbps = exportDuration > 0f ? outputBytes * 8f / exportDuration / 1000f : 0f;
                string summary = "exported " + FormatTime(exportStart) + "-" + FormatTime(exportEnd) + " @ " + exportTimeScale.ToString("0.0") + "x | " + width + "x" + height + " | " + frameRate + " fps | CRF " + crf + " " + preset +
                    " | " + FormatFileSize(outputBytes) + " | ~" + outputBitrateKbps.ToString("0") + " kbps | " + output;
                summary += hasAudio ? " | audio AAC 192k" : " | no captured audio";
                MELVERIOPlugin.Logger.LogInfo("SPTVFX " + summary);
                DemoLog("export completed | " + summary);
                RefreshAll(summary);
            }
            else
            {
                MELVERIOPlugin.Logger.LogError("SPTVFX FFmpeg export failed: " + error);
                DemoError("FFmpeg export failed | frames=" + frameDirectory + " | " + error);
                // On failure the PNG sequence is kept so it can be encoded again by hand.
                RefreshAll("FFmpeg failed; PNG frames retained at " + frameDirectory);
            }
        }
        finally
        {
            // This still holds only if the loop left early or threw; on the normal path
            // audioCaptureStarted was cleared after the first Stop.
            if (audioCaptureStarted)
            {
                try { AudioRenderer.Stop(); }
                catch { }
            }
            _routeExportAudioActive = false;
            StopRouteAudio();
            audioWriter?.Dispose();
            audioStream?.Dispose();
            frameCapture?.Dispose();
            // The camera's original target texture and default aspect are restored even when
            // capture failed partway.
            if (camera != null) camera.targetTexture = previousTarget;
            if (camera != null) camera.ResetAspect();
            if (renderTexture != null)
            {
                renderTexture.Release();
                // The render texture is released and destroyed here because it is not freed with
                // the coroutine.
                UnityEngine.Object.Destroy(renderTexture);
            }
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
            Time.captureFramerate = originalCaptureFramerate;
            Time.timeScale = originalScale;
            _playbackSpeed = originalPlaybackSpeed;
            _playhead = originalPlayhead;
            // Seeking to the saved playhead re-applies the scene state that existed before export,
            // instead of leaving the last exported frame.
            Seek(_playhead);
            _exporting = false;
            // The export window closes only on success, so after a failure the settings stay open
            // to retry.
            if (_exportWindow != null && success) _exportWindow.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Maps Unity's speaker mode to the interleaved channel count that AudioRenderer.Render fills;
    /// any other mode is treated as stereo.
    /// </summary>
    private static int GetAudioChannelCount(AudioSpeakerMode mode)
    {
        switch (mode)
        {
            case AudioSpeakerMode.Mono: return 1;
            case AudioSpeakerMode.Quad: return 4;
            case AudioSpeakerMode.Surround: return 5;
            case AudioSpeakerMode.Mode5point1: return 6;
            case AudioSpeakerMode.Mode7point1: return 8;
            default: return 2;
        }
    }

    /// <summary>
    /// Writes the standard 44-byte PCM WAV header, little-endian as BinaryWriter does: RIFF size is
    /// the file size minus 8, so 36 + data. At 48000 Hz stereo the byte rate is 48000 × 2 × 2 =
    /// 192000 and the block align is 4.
    /// </summary>
    private static void WriteWaveHeader(BinaryWriter writer, int sampleRate, int channels, int dataBytes)
    {
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1); // PCM
        writer.Write((short)channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * channels * 2);
        writer.Write((short)(channels * 2));
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataBytes);
    }

    // Prefer a plugin-local FFmpeg.exe when available; otherwise search PATH.
    private static string FindExecutable(string name)
    {
        // When nothing matches, FirstOrDefault returns null; PATH entries are trimmed and checked
        // in order, so the first folder that holds the file wins.
        string local = Path.Combine(Paths.PluginPath, "SPTVFX", name);
        if (File.Exists(local))
        {
            return local;
        }
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder.Trim(), name))
            .FirstOrDefault(File.Exists);
    }

    // Keep the offscreen encode target no larger than the display.
    private static void GetSafeExportCaptureSize(int outputWidth, int outputHeight, out int captureWidth, out int captureHeight)
    {
        int displayWidth = Mathf.Max(640, Screen.width);
        int displayHeight = Mathf.Max(360, Screen.height);
        // The scale never exceeds 1. For example, a 3840x2160 output on a 1920x1080 display gives
        // 0.5 and a 1920x1080 capture, while 1280x720 on the same display stays 1280x720.
        float safeScale = Mathf.Min(1f, Mathf.Min((float)displayWidth / outputWidth, (float)displayHeight / outputHeight));
        captureWidth = Mathf.Max(640, Mathf.RoundToInt(outputWidth * safeScale));
        captureHeight = Mathf.Max(360, Mathf.RoundToInt(outputHeight * safeScale));
        // Odd sizes are made even by dropping one pixel, e.g. 1001 becomes 1000; the 640 and 360
        // minimums are even, so the result never falls below them.
        captureWidth -= captureWidth % 2;
        captureHeight -= captureHeight % 2;
    }

    // The export model lives in the demo project.
    private void OpenExportWindow()
    {
        // Without a project there are no settings to edit, so the window is not opened.
        if (_project == null)
        {
            RefreshAll("load a demo before exporting");
            return;
        }
        if (_project.Export == null)
        {
            _project.Export = new DemoExportSettings();
        }
        EnsureExportRange();
        if (_exportWindow != null)
        {
            _exportWindow.gameObject.SetActive(true);
            // Moving the window to last sibling draws it above other UI under the same parent.
            _exportWindow.SetAsLastSibling();
        }
        HideExportDropdowns();
        RefreshAll("export setup opened");
    }

    private void HideExportWindow()
    {
        if (_exportWindow != null)
        {
            _exportWindow.gameObject.SetActive(false);
        }
        HideExportDropdowns();
        RefreshAll("export setup closed");
    }

    private void HideExportDropdowns()
    {
        if (_exportPresetMenu != null) _exportPresetMenu.gameObject.SetActive(false);
        if (_exportResolutionMenu != null) _exportResolutionMenu.gameObject.SetActive(false);
        if (_exportFrameRateMenu != null) _exportFrameRateMenu.gameObject.SetActive(false);
    }

    private void ToggleExportDropdown(RectTransform menu)
    {
        if (menu == null)
        {
            return;
        }
        // The state is read before all menus are hidden, so clicking an open menu closes it, and
        // opening one closes the others.
        bool show = !menu.gameObject.activeSelf;
        HideExportDropdowns();
        menu.gameObject.SetActive(show);
        if (show)
        {
            menu.SetAsLastSibling();
        }
    }

    // Keep export bounds aligned with the recorded duration even after conversion or manual JSON edits.
    private void EnsureExportRange()
    {
        // Called after every range edit and before export; it reads and writes the project's
        // export settings in place.
        DemoExportSettings export = _project?.Export;
        if (export == null)
        {
            return;
        }
        float duration = Mathf.Max(0f, _project.Duration);
        export.StartTime = Mathf.Clamp(export.StartTime, 0f, duration);
        // An EndTime of zero or less, or one past the end, means the whole recording, so it is
        // reset to the duration.
        if (export.EndTime <= 0f || export.EndTime > duration)
        {
            export.EndTime = duration;
        }
        export.EndTime = Mathf.Clamp(export.EndTime, 0f, duration);
        // The minimum span is one frame at the clamped rate, but never more than the whole
        // recording.
        float minimumDuration = Mathf.Min(duration, 1f / Mathf.Clamp(export.FrameRate, 24, 120));
        if (duration > 0f && export.EndTime - export.StartTime < minimumDuration)
        {
            // When the span is shorter than one frame, the end is pushed out if it fits, otherwise
            // the start is pulled back. Example: duration 60, 30 fps, start = end = 60 gives start
            // 59.967.
            if (export.StartTime + minimumDuration <= duration)
            {
                export.EndTime = export.StartTime + minimumDuration;
            }
            else
            {
                export.StartTime = Mathf.Max(0f, export.EndTime - minimumDuration);
            }
        }
    }

    private float GetExportEndTime(DemoExportSettings export)
    {
        if (export == null || _project == null)
        {
            return 0f;
        }
        // EndTime of zero or less stands for the full duration, matching the rule in
        // EnsureExportRange.
        return export.EndTime > 0f ? Mathf.Clamp(export.EndTime, 0f, _project.Duration) : Mathf.Max(0f, _project.Duration);
    }

    internal void DragExportRangeHandle(bool startHandle, PointerEventData eventData)
    {
        if (_exportRangeBar == null || _project?.Export == null)
        {
            return;
        }
        float seconds = ExportTimeFromPointer(eventData);
        DemoExportSettings export = _project.Export;
        // One frame at the configured rate keeps the two handles from crossing or touching.
        float minimumDuration = 1f / Mathf.Clamp(export.FrameRate, 24, 120);
        if (startHandle)
        {
            // The start handle stops one frame before the current end, and the end handle stops
            // one frame after the start; EnsureExportRange then clamps both to the duration.
            export.StartTime = Mathf.Min(seconds, GetExportEndTime(export) - minimumDuration);
        }
        else
        {
            export.EndTime = Mathf.Max(seconds, export.StartTime + minimumDuration);
        }
        MarkProjectEdited();
        EnsureExportRange();
        UpdateExportWindow();
    }

    internal void PickExportRangeFromBar(PointerEventData eventData)
    {
        if (_exportRangeBar == null || _project?.Export == null)
        {
            return;
        }
        // A press that began on a handle is left to the handle drag code, so one press does not
        // also jump the nearest edge.
        if (eventData.pointerPress != null && eventData.pointerPress.GetComponentInParent<DemoExportRangeHandle>() != null)
        {
            return;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_exportRangeBar, eventData.position, eventData.pressEventCamera, out Vector2 local))
        {
            return;
        }
        float seconds = Mathf.Clamp01(Mathf.InverseLerp(_exportRangeBar.rect.xMin, _exportRangeBar.rect.xMax, local.x)) * Mathf.Max(0f, _project.Duration);
        DemoExportSettings export = _project.Export;
        // A click moves whichever edge is nearer, ties going to the start: with 10 to 30 s, a
        // click at 18 s is 8 s from the start and 12 s from the end, so the start moves to 18.
        if (Mathf.Abs(seconds - export.StartTime) <= Mathf.Abs(seconds - GetExportEndTime(export)))
        {
            export.StartTime = seconds;
        }
        else
        {
            export.EndTime = seconds;
        }
        MarkProjectEdited();
        EnsureExportRange();
        UpdateExportWindow();
    }

    internal void BeginDragExportRegion(PointerEventData eventData)
    {
        DemoExportSettings export = _project?.Export;
        if (_exportRangeBar == null || export == null)
        {
            return;
        }
        // Pointer time and range are snapshotted at drag start; DragExportRegion offsets from
        // these fixed values, so the region moves as one block without building up rounding error.
        _exportRegionDragPointerTime = ExportTimeFromPointer(eventData);
        _exportRegionDragStart = export.StartTime;
        _exportRegionDragEnd = GetExportEndTime(export);
    }

    internal void DragExportRegion(PointerEventData eventData)
    {
        DemoExportSettings export = _project?.Export;
        if (_exportRangeBar == null || export == null)
        {
            return;
        }
        float duration = Mathf.Max(0f, _project.Duration);
        // The region keeps its length while dragged, never shorter than one frame.
        float length = Mathf.Max(1f / Mathf.Clamp(export.FrameRate, 24, 120), _exportRegionDragEnd - _exportRegionDragStart);
        float delta = ExportTimeFromPointer(eventData) - _exportRegionDragPointerTime;
        // The start is clamped so the whole region stays inside the recording: with duration 60
        // and region 10 to 20, dragging +45 s stops at 50 to 60.
        float start = Mathf.Clamp(_exportRegionDragStart + delta, 0f, Mathf.Max(0f, duration - length));
        export.StartTime = start;
        export.EndTime = start + length;
        MarkProjectEdited();
        EnsureExportRange();
        UpdateExportWindow();
    }

    private float ExportTimeFromPointer(PointerEventData eventData)
    {
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_exportRangeBar, eventData.position, eventData.pressEventCamera, out Vector2 local))
        {
            // A pointer that cannot be mapped onto the bar gives 0 s, as does a missing project.
            return 0f;
        }
        return Mathf.Clamp01(Mathf.InverseLerp(_exportRangeBar.rect.xMin, _exportRangeBar.rect.xMax, local.x)) * Mathf.Max(0f, _project?.Duration ?? 0f);
    }

    private static TarkovApplication FindRunningTarkovApplication()
    {
        // Three lookups are tried in turn: the Comfort singleton, an active scene object, then any
        // loaded object that is active and enabled; the first hit is returned, otherwise null.
        TarkovApplication liveInstance = Singleton<TarkovApplication>.Instance;
        if (liveInstance != null)
        {
            DemoLog("running TarkovApplication resolved through Comfort singleton");
            return liveInstance;
        }

        liveInstance = FindObjectOfType<TarkovApplication>();
        if (liveInstance != null)
        {
            DemoLog("running TarkovApplication resolved from active Unity scene | object=" + liveInstance.gameObject.name);
            return liveInstance;
        }
        TarkovApplication[] loadedCandidates = Resources.FindObjectsOfTypeAll<TarkovApplication>();
        liveInstance = loadedCandidates.FirstOrDefault(candidate => candidate != null && candidate.gameObject != null && candidate.isActiveAndEnabled);
        if (liveInstance != null)
        {
            DemoLog("running TarkovApplication resolved from loaded Unity objects | object=" + liveInstance.gameObject.name);
            return liveInstance;
        }
        DemoWarn("no in-process TarkovApplication MonoBehaviour was found | activeOrLoadedCandidates=" + (loadedCandidates?.Length ?? 0));
        return null;
    }

    // This host is intentionally current-raid only.
    private async void EnterDebugCurrentRaidHost()
    {
        // The checks run in this order and any failure returns silently, or with its own message,
        // before state changes.
        if (!RequireProjectLoadContext())
        {
            return;
        }
        if (!RequireEditorReady())
        {
            return;
        }
        if (!RequireReplayHostHealthProtection())
        {
            return;
        }
        if (_replayWorldLoading)
        {
            return;
        }

        string validationError;
        if (!IsProjectReplayable(_project, out validationError))
        {
            _lastValidationError = validationError;
            RefreshAll("cannot start debug current-raid replay: " + validationError);
            return;
        }
        GameWorld gameWorld = Singleton<GameWorld>.Instance;
        if (gameWorld?.MainPlayer == null)
        {
            RefreshAll("debug current raid host requires an active raid");
            return;
        }

        CleanupReplayWorld();
        // The generation number lets a later call invalidate this one: after the await, a changed
        // number means the actors built here are stale and are discarded.
        int buildGeneration = ++_replayBuildGeneration;
        _replayWorldLoading = true;
        _hostMode = DemoHostMode.DebugCurrentRaid;
        _demoState = DemoModeState.EnteringDemoMode;
        DemoLog("debug current raid host replay start | map=" + gameWorld.LocationId + " | projectMap=" + _project.MapId + " | mode=" + _replayMode + " | actors=" + (_project.Actors?.Count ?? 0) + " | profiles=" + GetProfileCaptureCount(_project));
        RefreshAll("building " + FriendlyReplayMode(_replayMode) + " in debug current raid host...");

        try
        {
            // async void means callers cannot await this; every failure is handled in the catch
            // below.
            await BuildReplayActors(gameWorld, false);
            if (buildGeneration != _replayBuildGeneration)
            {
                CleanupReplayActors();
                return;
            }
            _replayWorldReady = true;
            EnsureReplayAudioListener();
            EnsureReplayFreecam();
            Seek(0f);
            // The note is added only when the raid map differs from the recorded map, compared
            // case-insensitively.
            string mapContext = string.Equals(gameWorld.LocationId, _project.MapId, StringComparison.OrdinalIgnoreCase) ? string.Empty : " (host map differs from recorded map)";
            SetDemoState(DemoModeState.DebugHostReady, BuildReplayReadyMessage("debug current raid host ready" + mapContext));
            RefreshAll();
        }
        catch (Exception ex)
        {
            // A stale build that fails leaves state alone, because a newer build now owns it.
            if (buildGeneration != _replayBuildGeneration)
            {
                return;
            }
            MELVERIOPlugin.Logger.LogError("SPTVFX debug current-raid replay initialization failed: " + ex);
            CleanupReplayWorld();
            _hostMode = DemoHostMode.None;
            _replayWorldLoading = false;
            SetDemoState(DemoModeState.Loaded, "debug current-raid replay failed; check BepInEx log");
        }
        finally
        {
            // Only the current generation clears the loading flag, so a stale call cannot end a
            // newer build's loading state.
            if (buildGeneration == _replayBuildGeneration)
            {
                _replayWorldLoading = false;
            }
        }
    }

    private string BuildReplayReadyMessage(string prefix)
    {
        // Reports the native, proxy and failure counters as they stand when the message is built.
        return prefix + ": " + FriendlyReplayMode(_replayMode) + " | " + _nativeActorCount + " recorded visuals, " + _proxyActorCount + " proxy fallbacks, " + _nativeFailureCount + " visual failures";
    }
}
