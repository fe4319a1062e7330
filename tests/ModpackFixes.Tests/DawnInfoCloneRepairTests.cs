/*
 * Checks that cloned EnemyTypes, which carry no DawnInfo, receive the DawnInfo object of their
 * canonical type. Canonical builds a type whose prefab's EnemyAI points back at it. Clone copies
 * name, enemyName and prefab but leaves DawnInfo null, and Level wraps types as
 * SpawnableEnemyWithRarity entries in a SelectableLevel's Enemies. The first test drives the
 * repair through the frame loop and RoundManager.LoadNewLevel with DawnLib loaded. The second
 * calls RepairClonedEnemyTypes directly to check how donors are found and when none is used.
 */
using System.Linq;
using dev.evdefen.ModpackFixes.Fixes;
using UnityEngine;
using Xunit;

namespace ModpackFixes.Tests
{
    public class DawnInfoCloneRepairTests
    {
        /// <summary>DawnLib as installed: its plugin and its interfaces assembly.</summary>
        internal static readonly string[] DawnLib = { "com.github.teamxiaolan.dawnlib", "com.github.teamxiaolan.dawnlib.interfaces" };

        /// <summary>A canonical EnemyType with its DawnInfo, whose prefab's EnemyAI points back at it.</summary>
        internal static EnemyType Canonical(string enemyName, object dawnInfo)
        {
            var canonical = EnemyType(enemyName, enemyName, new GameObject(enemyName + "Prefab"), dawnInfo);
            // This back-pointer lets a clone reach its donor through
            // enemyPrefab.EnemyAI.enemyType, the source named in the first test's log.
            canonical.enemyPrefab.AddComponent<EnemyAI>().enemyType = canonical;
            return canonical;
        }

        /// <summary>A runtime clone of the canonical: same prefab and name, no DawnInfo.</summary>
        internal static EnemyType Clone(EnemyType canonical) =>
            EnemyType(canonical.name + "(Clone)", canonical.enemyName, canonical.enemyPrefab, null);

        internal static EnemyType EnemyType(string name, string enemyName, GameObject prefab, object dawnInfo)
        {
            var enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.name = name;
            enemyType.enemyName = enemyName;
            enemyType.enemyPrefab = prefab;
            enemyType.DawnInfo = dawnInfo;
            return enemyType;
        }

        internal static SelectableLevel Level(params EnemyType[] enemies)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.Enemies.AddRange(enemies.Select(e => new SpawnableEnemyWithRarity { enemyType = e }));
            return level;
        }

        [Fact]
        public void Job_ClonesGetTheCanonicalDawnInfo_OnTimeOfDayStart_OneFrameLater_AndOnLoadNewLevel()
        {
            using var host = new StandInHost(null, DawnLib);
            var info = new object();
            EnemyType canonical = Canonical("Masked", info);
            EnemyType atStart = Clone(canonical);
            RoundManager roundManager = StandInHost.Add<RoundManager>();
            roundManager.currentLevel = Level(canonical, atStart);
            StandInHost.Add<TimeOfDay>();

            // Adding TimeOfDay makes the first frame's Start repair the clone already in the
            // level.
            StandInLoop.Step();
            Assert.Same(info, atStart.DawnInfo);

            // A clone added to OutsideEnemies after that Start is filled on the following frame.
            EnemyType addedAfterStart = Clone(canonical);
            roundManager.currentLevel.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = addedAfterStart });
            StandInLoop.Step();
            Assert.Same(info, addedAfterStart.DawnInfo);

            EnemyType onlyInNewLevel = Clone(canonical);
            // LoadNewLevel fills the new level's clone during the call, without a frame being
            // stepped.
            roundManager.LoadNewLevel(1, Level(onlyInNewLevel));
            Assert.Same(info, onlyInNewLevel.DawnInfo);

            Assert.Contains("[CopyDawnInfoToClonedEnemyTypes] Copied DawnEnemyInfo onto cloned EnemyType 'Masked(Clone)' " +
                            "(enemyName='Masked', source=enemyPrefab.EnemyAI.enemyType).", host.Log);
        }

        [Fact]
        public void Rules_DonorByEnemyName_AmbiguousDonorsLeaveNull_ExistingInfoKept()
        {
            using var host = new StandInHost(null, DawnLib);
            var brackenInfo = new object();
            // These canonicals are not in the level, so donors come from the enemyName lookup over
            // all loaded EnemyTypes. The two Masked entries make that lookup ambiguous.
            Canonical("Bracken", brackenInfo);
            EnemyType brackenWithoutPrefab = EnemyType("Bracken(Clone)", "Bracken", null, null);
            Canonical("Masked", new object());
            Canonical("Masked", new object());
            EnemyType maskedWithoutPrefab = EnemyType("Masked(Clone)", "Masked", null, null);
            var ownInfo = new object();
            // A clone that already has its own DawnInfo keeps it and is not counted.
            EnemyType jesterWithInfo = Clone(Canonical("Jester", new object()));
            jesterWithInfo.DawnInfo = ownInfo;

            int repaired = DawnEnemyInfoCloneRepairFix.RepairClonedEnemyTypes(
                Level(brackenWithoutPrefab, maskedWithoutPrefab, jesterWithInfo));

            // Only the Bracken clone was filled, so the returned count is 1.
            Assert.Equal(1, repaired);
            Assert.Same(brackenInfo, brackenWithoutPrefab.DawnInfo);
            Assert.Contains("'Bracken(Clone)' (enemyName='Bracken', source=Resources.FindObjectsOfTypeAll(enemyName))", host.Log);
            Assert.Null(maskedWithoutPrefab.DawnInfo);
            Assert.Same(ownInfo, jesterWithInfo.DawnInfo);
        }
    }
}
