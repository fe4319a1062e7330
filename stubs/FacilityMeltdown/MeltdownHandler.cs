// Stand-in for FacilityMeltdown (me.loaforc.facilitymeltdown): its plugin class and the meltdown
// handler whose HandleEnemies works through the current level's enemy types by their DawnLib info.
// HandleEnemies is NoInlining so a patch is never bypassed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using Dawn.Interfaces;
using Unity.Netcode;

namespace FacilityMeltdown
{
    [BepInPlugin("me.loaforc.facilitymeltdown", "FacilityMeltdown", "1.0.0")]
    public sealed class FacilityMeltdownPlugin : BaseUnityPlugin
    {
    }
}

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
    public class MeltdownHandler : NetworkBehaviour
    {
        /// <summary>The DawnLib info of each enemy type HandleEnemies went through, as text, in order.</summary>
        public readonly List<string> handledEnemies = new List<string>();

        /// <summary>Uses every enemy type's DawnInfo without a null check, so one without it throws NullReferenceException.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleEnemies()
        {
            SelectableLevel level = RoundManager.Instance.currentLevel;
            foreach (List<SpawnableEnemyWithRarity> list in new[] { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies })
            {
                foreach (SpawnableEnemyWithRarity spawnable in list)
                {
                    object info = ((IDawnObject)spawnable.enemyType).DawnInfo;
                    handledEnemies.Add(info.ToString());
                }
            }
        }
    }
}
