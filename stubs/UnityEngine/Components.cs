// Stand-in for the Unity engine's Collider, Animator, Light and CanvasGroup (UnityEngine.PhysicsModule,
// AnimationModule, CoreModule, UIModule): plain components holding the values the game reads.
namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>World-space bounds; a scene sets them directly.</summary>
        public Bounds bounds { get; set; }
    }

    public class Animator : Behaviour
    {
        public void SetBool(string name, bool value)
        {
        }
    }

    public class Light : Behaviour
    {
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2
    }
}
