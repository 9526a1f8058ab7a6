using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Lets go of a node as soon as you select it: after TalentTree's selection
    /// controller has staged a node (StageById / StageAllById) and the selection
    /// ended up pinned, the controller's own CloseAndUnpin is called. Turn
    /// ReleaseNodeAfterSelect off to keep the node pinned.
    /// </summary>
    internal static class TalentTreeReleaseNode
    {
        private const string ControllerTypeName = "UI.TalentWindowSelectionController";

        private static Harmony _harmony;
        private static System.Reflection.PropertyInfo _pinned;
        private static System.Reflection.MethodInfo _closeAndUnpin;
        private static bool _failureLogged;

        /// <summary>There is nothing to prepare - the release is done by TalentTree's own controller.</summary>
        internal static void Init()
        {
        }

        internal static void Shutdown()
        {
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        /// <summary>Called once every plugin has loaded; looks up TalentTree and patches it.</summary>
        internal static void Resolve()
        {
            // No setting is checked here. The patch is always made, and ReleaseNodeAfterSelect is
            // read on each stage in AfterStage, so changing it takes effect while playing.
            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out PluginInfo tree) || tree == null || tree.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; its node selection is left alone.");
                return;
            }

            try
            {
                Type controllerType = tree.Instance.GetType().Assembly.GetType(ControllerTypeName);
                if (controllerType == null) { Unexpected("UI.TalentWindowSelectionController does not exist"); return; }

                // Only the overloads taking a single string are patched.
                System.Reflection.MethodInfo stage = AccessTools.Method(controllerType, "StageById", new[] { typeof(string) });
                System.Reflection.MethodInfo stageAll = AccessTools.Method(controllerType, "StageAllById", new[] { typeof(string) });
                _closeAndUnpin = AccessTools.Method(controllerType, "CloseAndUnpin", Type.EmptyTypes);
                _pinned = AccessTools.Property(controllerType, "Pinned");
                if (stage == null || stageAll == null || _closeAndUnpin == null || _pinned == null || _pinned.PropertyType != typeof(bool))
                {
                    Unexpected("the selection controller is not as expected");
                    return;
                }

                _harmony = new Harmony("LansaNor.TalentTreeTweaks.ReleaseNode");
                // The same postfix serves both staging methods.
                HarmonyMethod after = new HarmonyMethod(typeof(TalentTreeReleaseNode), nameof(AfterStage));
                _harmony.Patch(stage, postfix: after);
                _harmony.Patch(stageAll, postfix: after);
                Plugin.Log.LogInfo("TalentTree found; a node is released as soon as you select it.");
            }
            catch (Exception ex)
            {
                _harmony?.UnpatchSelf();
                _harmony = null;
                Unexpected(ex.Message);
            }
        }

        /// <summary>After a node has been staged: if it ended up pinned, let it go.</summary>
        private static void AfterStage(object __instance)
        {
            try
            {
                if (!QolConfig.ReleaseNodeAfterSelect.Value || __instance == null) return;
                // CloseAndUnpin is called only when Pinned is true. A stage that left nothing
                // pinned calls nothing.
                if ((bool)_pinned.GetValue(__instance, null)) _closeAndUnpin.Invoke(__instance, null);
            }
            catch (Exception ex)
            {
                // There is no flag that stops later calls here. Every stage tries again, but only
                // the first failure is logged.
                Unexpected("a node could not be released: " + ex.Message);
            }
        }

        private static void Unexpected(string why)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            Plugin.Log.LogWarning("TalentTree's node selection is left as it is (" + why + "); a different TalentTree version may have changed it.");
        }
    }
}
