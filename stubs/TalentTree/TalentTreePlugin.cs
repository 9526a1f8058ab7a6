// Stand-in for TalentTree (M2Valheim.TalentTree): the plug-in itself. Loading it is a game start:
// its window is closed and has never been opened.
using BepInEx;

namespace TalentTree;

[BepInPlugin("M2Valheim.TalentTree", "TalentTree", "1.0.0")]
public sealed class TalentTreePlugin : BaseUnityPlugin
{
    private void Awake()
    {
        UI.TalentWindow.Reset();
        Integration.HealthBarStatusEffects.Reset();
    }
}
