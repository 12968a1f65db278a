/*
 * Prefix on ConsoleScreen.TranslateCommand: while SPTVFXDemoController reports drive controls
 * captured, the Console command returns BlockAll and the original method is skipped; every other
 * command runs normally.
 */
using EFT.InputSystem;
using EFT.UI;
using SPT.Reflection.Patching;
using System.Reflection;

namespace QUADENIA.MELVERIO;

internal sealed class DriveConsoleInputPatch : ModulePatch
{
    protected override MethodBase GetTargetMethod() { return typeof(ConsoleScreen).GetMethod(nameof(ConsoleScreen.TranslateCommand)); }
    [PatchPrefix]
    private static bool Prefix(ECommand command, ref InputNode.ETranslateResult __result)
    {
        if (!SPTVFXDemoController.DriveControlsCaptured || command != ECommand.Console) return true;
        __result = InputNode.ETranslateResult.BlockAll;
        return false;
    }
}
