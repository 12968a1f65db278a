// Stands in for the patching helper (SPT.Reflection.Patching.ModulePatch): a patch class names its target in GetTargetMethod
// and marks its static methods [PatchPrefix]/[PatchPostfix]/[PatchTranspiler]/[PatchFinalizer]; Enable() applies them through HarmonyLib.
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace SPT.Reflection.Patching
{
    public abstract class ModulePatch
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("ModulePatch");
        private readonly Harmony _harmony;

        protected ModulePatch() : this(null)
        {
        }

        protected ModulePatch(string name)
        {
            _harmony = new Harmony(name ?? GetType().FullName);
        }

        /// <summary>The role whose profile path the game's bot profile loads read (null clears it).</summary>
        public static Enum PathToTask { get; private set; }

        public static void SetPathToTask(Enum role)
        {
            PathToTask = role;
        }

        protected abstract MethodBase GetTargetMethod();

        /// <summary>
        /// Applies the class's attributed methods to GetTargetMethod(). A missing target or a class without patch
        /// methods throws, so the caller's error path runs.
        /// </summary>
        public void Enable()
        {
            MethodBase target = GetTargetMethod();
            if (target == null)
                throw new InvalidOperationException($"{GetType().Name}: GetTargetMethod returned null");

            HarmonyMethod prefix = null, postfix = null, transpiler = null, finalizer = null;
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.IsDefined(typeof(PatchPrefixAttribute))) prefix = new HarmonyMethod(method);
                if (method.IsDefined(typeof(PatchPostfixAttribute))) postfix = new HarmonyMethod(method);
                if (method.IsDefined(typeof(PatchTranspilerAttribute))) transpiler = new HarmonyMethod(method);
                if (method.IsDefined(typeof(PatchFinalizerAttribute))) finalizer = new HarmonyMethod(method);
            }
            if (prefix == null && postfix == null && transpiler == null && finalizer == null)
                throw new InvalidOperationException($"{GetType().Name}: no [PatchPrefix], [PatchPostfix], [PatchTranspiler] or [PatchFinalizer] method");

            _harmony.Patch(target, prefix, postfix, transpiler, finalizer);
            Log.LogInfo($"Enabled patch {GetType().Name} on {target.DeclaringType?.Name}.{target.Name}");
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PatchPrefixAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PatchPostfixAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PatchTranspilerAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PatchFinalizerAttribute : Attribute
    {
    }
}
