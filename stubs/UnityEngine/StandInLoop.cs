// Stand-in for the Unity engine's player loop: not part of Unity's API. A host or test steps frames
// with Step, which advances Time, calls Start once and then Update on every active MonoBehaviour,
// and resumes coroutines; Reset empties the scene between runs.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class StandInLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.realtimeSinceStartup += deltaTime;
            Time.unscaledTime += deltaTime;
            // As in Unity, a coroutine started during this frame resumes from the next frame on.
            Coroutine[] running = Coroutines.ToArray();
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.InvokeMessage("Start");
                }
                behaviour.InvokeMessage("Update");
            }
            foreach (Coroutine coroutine in running) coroutine.Step();
            Coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>Runs frames of the given length until the given seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (float elapsed = 0f; elapsed < seconds; elapsed += deltaTime) Step(deltaTime);
        }

        public static void Reset()
        {
            foreach (Object obj in Object.Live.ToArray()) Object.Destroy(obj);
            Object.Live.Clear();
            Coroutines.Clear();
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }

        public static float unscaledTime { get; internal set; }
    }
}
