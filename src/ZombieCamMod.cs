/*
 * The class that the game calls when it loads the mod. InitMod applies every Harmony patch of the
 * assembly (the close and unlock patches of the options and turret menus) and loads the player's
 * camera settings, writing settings.xml with the defaults when it is missing.
 */
using System.Reflection;
using HarmonyLib;

namespace ZombieCam
{
    public sealed class ZombieCamMod : IModApi
    {
        public void InitMod(Mod modInstance)
        {
            new Harmony("ZombieCam").PatchAll(Assembly.GetExecutingAssembly());
            ZombieCamResolutionSettings.InitializeClient();
            Log.Out("[ZombieCam] Mod geladen, Patches angewendet.");
        }
    }
}
