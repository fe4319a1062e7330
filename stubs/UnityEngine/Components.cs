// Stand-in for the Unity engine's Collider, Animator, Light and CanvasGroup (UnityEngine.PhysicsModule,
// AnimationModule, CoreModule, UIModule): plain components holding the values the game reads.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>World-space bounds; a scene sets them directly.</summary>
        public Bounds bounds { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => _bools[name] = value;

        public bool GetBool(string name) => _bools.TryGetValue(name, out bool value) && value;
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
