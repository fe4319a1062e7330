// Stand-in for Unity UI (UnityEngine.UI): the Image component the game's HUD holds.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }
}
