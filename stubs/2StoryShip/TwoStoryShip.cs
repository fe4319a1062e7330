// Stand-in for the 2StoryShip mod (2StoryShip.dll): its plugin class, which carries its GUID.
using BepInEx;

namespace TwoStoryShip
{
    [BepInPlugin("MelanieMelicious.2StoryShip", "2StoryShip", "1.0.0")]
    public sealed class TwoStoryShipPlugin : BaseUnityPlugin
    {
    }
}
