/*
 * BepInEx entry point that runs every TalentTree tweak through the same Unity lifecycle steps.
 * Awake binds the config and calls each feature's Init, Start calls each feature's Resolve, Update
 * forwards the frame tick to the hotkey and the search highlight, and OnDestroy calls each
 * Shutdown. The static Log is the one logger the feature classes share, so it is assigned before
 * anything else runs.
 */
using BepInEx;
using BepInEx.Logging;
using TalentTreeTweaks.Features;
using UnityEngine;

namespace TalentTreeTweaks
{
    /// <summary>
    /// Small quality-of-life tweaks for the TalentTree window.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    // Soft dependencies (load-order only): both are optional and the features
    // that rely on them no-op through reflection when absent. Without this the
    // plugin can resolve before TalentTree/SeneaL-API and silently skip features.
    [BepInDependency(TalentTreeHotkey.TalentTreeGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(TalentTreeTab.SenealApiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this id and names its config file after it, so changing
        /// it starts every user on a fresh config with all defaults.
        /// </summary>
        public const string PluginGuid = "LansaNor.TalentTreeTweaks";
        public const string PluginName = "TalentTree Tweaks";
        /// <summary>
        /// Read by the BepInPlugin attribute and repeated in the load message Awake logs.
        /// </summary>
        public const string PluginVersion = "1.1.1";

        /// <summary>
        /// Feature classes log through Plugin.Log; it stays null until Awake assigns it, so a log
        /// call before that would throw NullReferenceException.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            // Awake runs once per plugin instance; if it ever threw mid-way the rest
            // of the startup would be skipped silently. Wrap it so the failure is logged.
            try
            {
                // Must come first: TalentTreeHotkey.Init subscribes to SettingChanged on entries
                // this call creates, and those fields are null before it runs.
                QolConfig.Init(Config);

                // A throw in any Init skips the ones after it, yet Start still calls every
                // Resolve; a skipped TalentTreeHotkey.Init, for example, leaves its enabled flag
                // false, so Resolve keeps the hotkey inactive.
                TalentTreeHotkey.Init();
                TalentTreeSelectButton.Init();
                TalentTreeReleaseNode.Init();
                TalentTreeTooltipStyle.Init();
                TalentTreeRoundNodes.Init();
                TalentTreeSelectionStyle.Init();
                TalentTreeIcons.Init();
                TalentTreePaths.Init();
                TalentTreeNodeHints.Init();
                TalentTreeSearchHighlight.Init();
                TalentTreeTab.Init();

                Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Startup failed, features may be unavailable: " + e.Message);
            }
        }

        private void Start()
        {
            // TalentTree is looked up again once everything has loaded.
            try { TalentTreeHotkey.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree hotkey could not be set up: " + e.Message); }

            // Each Resolve sits in its own try so that one feature failing to hook TalentTree does
            // not stop the ones after it from setting up.
            try { TalentTreeSelectButton.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree tooltip tweak could not be set up: " + e.Message); }

            try { TalentTreeReleaseNode.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree node release could not be set up: " + e.Message); }

            try { TalentTreeTooltipStyle.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree tooltip style could not be set up: " + e.Message); }

            try { TalentTreeRoundNodes.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree round nodes could not be set up: " + e.Message); }

            try { TalentTreeNodeHints.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree node hints could not be set up: " + e.Message); }

            try { TalentTreePaths.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree paths could not be set up: " + e.Message); }

            try { TalentTreeIcons.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree icons could not be set up: " + e.Message); }

            try { TalentTreeSelectionStyle.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree selection style could not be set up: " + e.Message); }

            try { TalentTreeSearchHighlight.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree search highlight could not be set up: " + e.Message); }

            try { TalentTreeTab.Resolve(); }
            catch (System.Exception e) { Log.LogWarning("TalentTree tab could not be set up: " + e.Message); }
        }

        /// <summary>
        /// Runs every frame; TalentTreeHotkey.Tick returns at once unless the hotkey is enabled in
        /// config and Resolve found TalentTree's toggle.
        /// </summary>
        private void Update()
        {
            TalentTreeHotkey.Tick();
            TalentTreeSearchHighlight.Tick();
        }

        /// <summary>
        /// Each Shutdown has its own empty catch so a failing one cannot stop the rest, such as
        /// TalentTreeHotkey unhooking its SettingChanged handlers from the config entries.
        /// </summary>
        private void OnDestroy()
        {
            try { TalentTreeHotkey.Shutdown(); } catch { }
            try { TalentTreeSelectButton.Shutdown(); } catch { }
            try { TalentTreeReleaseNode.Shutdown(); } catch { }
            try { TalentTreeTooltipStyle.Shutdown(); } catch { }
            try { TalentTreeRoundNodes.Shutdown(); } catch { }
            try { TalentTreeNodeHints.Shutdown(); } catch { }
            try { TalentTreePaths.Shutdown(); } catch { }
            try { TalentTreeIcons.Shutdown(); } catch { }
            try { TalentTreeSelectionStyle.Shutdown(); } catch { }
            try { TalentTreeSearchHighlight.Shutdown(); } catch { }
            try { TalentTreeTab.Shutdown(); } catch { }
        }
    }
}
