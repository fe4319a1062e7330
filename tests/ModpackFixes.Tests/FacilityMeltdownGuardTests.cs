/*
 * Checks the guard around MeltdownHandler.HandleEnemies with DawnLib and FacilityMeltdown loaded,
 * reusing the DawnInfo helpers through a static using. When the clone has been repaired first, the
 * handler reaches every enemy and no exception is logged. When an enemy still lacks DawnInfo, the
 * NullReferenceException it causes is caught and reported in exactly one warning line.
 */
using System.Text.RegularExpressions;
using FacilityMeltdown.MeltdownSequence.Behaviours;
using Xunit;
using static ModpackFixes.Tests.DawnInfoCloneRepairTests;

namespace ModpackFixes.Tests
{
    public class FacilityMeltdownGuardTests
    {
        private static readonly string[] Mods = { DawnLib[0], DawnLib[1], "FacilityMeltdown" };

        [Fact]
        public void Job_HandleEnemies_RunsToItsEnd_BecauseThePrefixRepairedTheClone()
        {
            using var host = new StandInHost(null, Mods);
            // DawnInfo is a string here so handledEnemies can be compared by value.
            EnemyType canonical = Canonical("Masked", "MaskedInfo");
            StandInHost.Add<RoundManager>().currentLevel = Level(canonical, Clone(canonical));
            MeltdownHandler handler = StandInHost.Add<MeltdownHandler>();

            handler.HandleEnemies();

            Assert.Equal(new[] { "MaskedInfo", "MaskedInfo" }, handler.handledEnemies);
            Assert.DoesNotContain("Caught exception", host.Log);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("[Fixes]\nCopyDawnInfoToClonedEnemyTypes = false\n")]
        public void HandleEnemies_ThrowingAnyway_IsSwallowedWithOneWarning(string? config)
        {
            // A null config keeps the defaults, while the second row turns the DawnInfo copy off
            // through the config text.
            using var host = new StandInHost(config, Mods);
            EnemyType canonical = Canonical("Masked", "MaskedInfo");
            // With the repair on, an enemy type no donor matches; with it off, a repairable clone.
            EnemyType withoutInfo = config == null ? EnemyType("Orphan", "Orphan", null, null) : Clone(canonical);
            StandInHost.Add<RoundManager>().currentLevel = Level(canonical, withoutInfo);
            MeltdownHandler handler = StandInHost.Add<MeltdownHandler>();

            handler.HandleEnemies();

            // The canonical, listed first, is handled before the enemy without DawnInfo throws,
            // which leaves one entry.
            Assert.Null(withoutInfo.DawnInfo);
            Assert.Equal(new[] { "MaskedInfo" }, handler.handledEnemies);
            Assert.Single(Regex.Matches(host.Log, @"\[Warning:ModpackFixes\] \[GuardFacilityMeltdownHandleEnemies\] " +
                                                  @"Caught exception in MeltdownHandler\.HandleEnemies .*System\.NullReferenceException"));
        }
    }
}
