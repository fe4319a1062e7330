// Stand-in for the Biodiversity mod (Biodiversity.dll): its plugin class and the Boom Bird (MicBirdAI)
// with its handler. Only the members the plugin uses.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using Biodiversity.Creatures.MicBird;
using UnityEngine;

namespace Biodiversity
{
    [BepInPlugin("com.github.biodiversitylc.Biodiversity", "Biodiversity", "1.0.0")]
    public sealed class BiodiversityPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            MicBirdHandler.Instance = new MicBirdHandler();
        }
    }
}

namespace Biodiversity.Creatures.MicBird
{
    public class MicBirdHandler
    {
        public static MicBirdHandler Instance { get; internal set; }

        /// <summary>GUIDs of mods the bird's behaviour is adjusted for.</summary>
        public string[] compatGUIDS { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// State 1: the bird flies to its perch on the ship. A bird that cannot reach its target counts
    /// the AI intervals it spends stuck and despawns early after MaxStuckUpdates of them.
    /// </summary>
    public class MicBirdAI : EnemyAI
    {
        public const int MaxStuckUpdates = 10;

        public static MicBirdAI firstSpawned;
        public static bool sideSet;

        public Vector3 spawnPosition;
        public bool spawnDone;
        public bool despawnEarly;
        public bool wanderingAlready;
        public bool compatMode;
        public Vector3 targetPos;
        public bool setDestCalledAlready;
        public int numberofupdatesstuck;
        public WalkieTalkie[] walkies = Array.Empty<WalkieTalkie>();
        public float malfunctionInterval;
        public int malfunctionTimes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            spawnPosition = transform.position;
            if (firstSpawned == null) firstSpawned = this;
            spawnDone = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoAIInterval()
        {
            if (isEnemyDead || despawnEarly || !spawnDone || currentBehaviourStateIndex != 1 || wanderingAlready) return;
            if (!compatMode) targetPos = StartOfRound.Instance.elevatorTransform.position;
            if (!setDestCalledAlready)
            {
                setDestCalledAlready = true;
                agent.SetDestination(targetPos);
            }
            if (agent.hasPath) return;
            numberofupdatesstuck++;
            if (numberofupdatesstuck >= MaxStuckUpdates) despawnEarly = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
        }
    }
}
