// Stand-in for the WiderShipMod mod (WiderShipMod.dll): its plugin class, which carries its GUID.
using BepInEx;

namespace WiderShipMod
{
    [BepInPlugin("mborsh.WiderShipMod", "WiderShipMod", "1.0.0")]
    public sealed class WiderShipModPlugin : BaseUnityPlugin
    {
    }
}
