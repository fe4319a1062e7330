// Stand-in for the LethalCasino mod (LethalCasino.dll): its plugin class and the patch that shows the
// scrap value of the held item as a hover tip. Only the members the plugin uses.
using System.Runtime.CompilerServices;
using BepInEx;
using GameNetcodeStuff;

namespace LethalCasino
{
    [BepInPlugin("mrgrm7.LethalCasino", "LethalCasino", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }
}

namespace LethalCasino.Patches
{
    public static class PlayerControllerBPatch
    {
        /// <summary>The last hover tip shown.</summary>
        public static string hoverTip;

        /// <summary>Reads the item in the player's current slot; a slot outside ItemSlots throws.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowScrapValueHoverTip(PlayerControllerB __instance)
        {
            GrabbableObject item = __instance.ItemSlots[__instance.currentItemSlot];
            if (item == null) return;
            hoverTip = "Value: $" + item.scrapValue;
        }
    }
}
