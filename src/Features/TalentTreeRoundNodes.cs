using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TalentTreeTweaks.Features
{
    /// <summary>
    /// Draws TalentTree's small nodes round instead of octagonal.
    /// As TalentTree builds a small node, the image its border sits in is given
    /// TalentTree's own circle mask sprite and the node's background its circle
    /// sprite. Other node sizes are left as they are. Turn RoundMinorNodes off to
    /// keep the octagons.
    /// </summary>
    internal static class TalentTreeRoundNodes
    {
        private const string ViewTypeName = "UI.TalentTreeView";
        private const string FactoryTypeName = "UI.UiFactory";

        private static Harmony _harmony;
        /// <summary>
        /// Delegates are built once in Resolve, so each node built calls the factory directly
        /// instead of through reflection.
        /// </summary>
        private static Func<Sprite> _circleMask;
        private static Func<Sprite> _circle;
        private static System.Reflection.FieldInfo _border;
        private static System.Reflection.FieldInfo _background;
        private static bool _failureLogged;
        private static bool _failed;

        /// <summary>Nothing to prepare: the change is made as TalentTree builds its nodes.</summary>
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
            // The setting is read only here. When it is off, nothing is patched.
            if (!QolConfig.RoundMinorNodes.Value) return;

            if (!Chainloader.PluginInfos.TryGetValue(TalentTreeHotkey.TalentTreeGuid, out PluginInfo tree) || tree == null || tree.Instance == null)
            {
                Plugin.Log.LogInfo("TalentTree is not installed; its small nodes are left alone.");
                return;
            }

            try
            {
                System.Reflection.Assembly assembly = tree.Instance.GetType().Assembly;
                Type viewType = assembly.GetType(ViewTypeName);
                Type factoryType = assembly.GetType(FactoryTypeName);
                if (viewType == null || factoryType == null) { Unexpected("UI.TalentTreeView / UI.UiFactory do not exist"); return; }

                System.Reflection.MethodInfo build = AccessTools.Method(viewType, "BuildMinorVisuals");
                System.Reflection.MethodInfo circleMask = AccessTools.Method(factoryType, "GetCircleMaskSprite");
                System.Reflection.MethodInfo circle = AccessTools.Method(factoryType, "GetCircleSprite");
                if (build == null || circleMask == null || circle == null)
                {
                    Unexpected("BuildMinorVisuals / the circle sprites were not found");
                    return;
                }
                // A static, parameterless method returning Sprite is what Delegate.CreateDelegate
                // to Func<Sprite> below requires. Any other shape would make it throw.
                if (circleMask.ReturnType != typeof(Sprite) || circle.ReturnType != typeof(Sprite) ||
                    circleMask.GetParameters().Length != 0 || circle.GetParameters().Length != 0 ||
                    !circleMask.IsStatic || !circle.IsStatic)
                {
                    Unexpected("the circle sprites are not as expected");
                    return;
                }

                // The fields are looked up on whatever BuildMinorVisuals returns, since the
                // postfix reads them from __result.
                Type visualsType = build.ReturnType;
                _border = AccessTools.Field(visualsType, "Border");
                _background = AccessTools.Field(visualsType, "Background");
                if (_border == null || !typeof(Image).IsAssignableFrom(_border.FieldType) || _background == null || !typeof(Image).IsAssignableFrom(_background.FieldType))
                {
                    Unexpected("the node's fields are not as expected");
                    return;
                }

                _circleMask = (Func<Sprite>)Delegate.CreateDelegate(typeof(Func<Sprite>), circleMask);
                _circle = (Func<Sprite>)Delegate.CreateDelegate(typeof(Func<Sprite>), circle);

                _harmony = new Harmony("LansaNor.TalentTreeTweaks.RoundNodes");
                _harmony.Patch(build, postfix: new HarmonyMethod(typeof(TalentTreeRoundNodes), nameof(BuildPostfix)));
                Plugin.Log.LogInfo("TalentTree's small nodes will be drawn round.");
            }
            catch (Exception ex)
            {
                _harmony?.UnpatchSelf();
                _harmony = null;
                Unexpected(ex.Message);
            }
        }

        /// <summary>
        /// After a small node has been built: the image holding its border gets the
        /// circle mask sprite and its background the circle sprite.
        /// </summary>
        private static void BuildPostfix(object __result)
        {
            if (_failed || __result == null) return;
            try
            {
                Image border = _border.GetValue(__result) as Image;
                Image background = _background.GetValue(__result) as Image;
                // The mask sprite goes on the image of the border's parent. The border's own image
                // is left unchanged.
                Transform stack = border != null ? border.transform.parent : null;
                Image stackImage = stack != null ? stack.GetComponent<Image>() : null;
                // If either image is missing, the node stays as TalentTree built it.
                if (stackImage == null || background == null) return;

                Sprite round = _circleMask.Invoke();
                Sprite disc = _circle.Invoke();
                if (round == null || disc == null) return; // the round sprites are missing: keep the octagons
                // Both sprites are set together or neither is, so a node is never half round.
                stackImage.sprite = round;
                background.sprite = disc;
            }
            catch (Exception ex)
            {
                // A single failure stops all later calls for the rest of the session, while the
                // patch stays in place.
                _failed = true;
                Unexpected("a node could not be changed: " + ex.Message);
            }
        }

        private static void Unexpected(string why)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            Plugin.Log.LogWarning("TalentTree's small nodes keep their octagon shape (" + why + "); a different TalentTree version may have changed it.");
        }
    }
}
