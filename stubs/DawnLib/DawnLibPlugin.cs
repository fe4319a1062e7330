// Stand-in for DawnLib (com.github.teamxiaolan.dawnlib): its plugin class, so the chainloader lists
// its GUID when it is in the plugins folder.
using BepInEx;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "1.0.0")]
    public sealed class DawnLibPlugin : BaseUnityPlugin
    {
    }
}
