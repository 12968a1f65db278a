using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EFT;
using EFT.InventoryLogic;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    // Small replay helpers the replay, recording and loading code calls.
    public sealed partial class SPTVFXDemoController
    {
        // The weapon-ghost call form used by the replay and the editors; the build itself is
        // BuildRecordedWeaponAsync.
        private static Task<GameObject> CreateRecordedWeaponGhost(Profile profile, DemoActorDefinition definition, GameObject actorRoot,
            string weaponItemId, string weaponTemplate, List<IDisposable> assetRetains,
            CancellationToken cancellation = default, Item visualItem = null)
        {
            return BuildRecordedWeaponAsync(weaponItemId, weaponTemplate, visualItem, profile, actorRoot, definition, assetRetains, cancellation);
        }

        // A loading step: logged, and shown under the loading screen's stage while it is up.
        private void DemoProgress(string message)
        {
            DemoLog(message);
            if (_demoLoadingDetail != null && _demoLoadingObject != null && _demoLoadingObject.activeSelf)
                _demoLoadingDetail.text = string.IsNullOrEmpty(_demoLoadingBaseDetail) ? message : _demoLoadingBaseDetail + "\n" + message;
        }

        // Process memory counters of the current process (Windows only; the caller checks).
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool GetProcessMemoryInfo(IntPtr process, ref ReplayProcessMemoryCounters counters, uint size);

        // Immediate-mode GUI sizes are laid out for a 1080-line screen and grow with taller ones.
        private static float Scale(float value)
        {
            return value * Mathf.Max(1f, Screen.height / 1080f);
        }
    }
}
