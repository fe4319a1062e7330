/*
 * BepInEx plugin entry point that registers each fix module behind its own config toggle and hands
 * them to FixModuleRunner. Awake creates the Harmony instance, binds the late-join option, builds
 * the module list, and binds one enabled-by-default toggle per module Id under the Fixes section.
 * The runner then receives the modules with a predicate reading those toggles, the Harmony
 * instance, a plugin detector and the logger.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using dev.evdefen.ModpackFixes.Fixes;
using HarmonyLib;

namespace dev.evdefen.ModpackFixes
{
	/// <summary>
	/// Soft dependencies make BepInEx load this plugin after the listed plugins when they are
	/// installed, without requiring them.
	/// </summary>
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	[BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("qwbarch.Mirage", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("me.loaforc.facilitymeltdown", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("mrgrm7.LethalCasino", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("me.swipez.melonloader.morecompany", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("com.github.biodiversitylc.Biodiversity", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("mborsh.WiderShipMod", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("MelanieMelicious.2StoryShip", BepInDependency.DependencyFlags.SoftDependency)]
	public sealed class Plugin : BaseUnityPlugin
	{
		public const string PluginGuid = "dev.evdefen.modpackfixes";
		public const string PluginName = "ModpackFixes";
		public const string PluginVersion = "0.2.0";
		public const string FixesConfigSection = "Fixes";
		public const string LateJoinConfigSection = "LateJoin";
		public const string AllowJoiningWhileLandedConfigKey = "AllowJoiningWhileLanded";

		private Harmony _harmony;

		/// <summary>
		/// The array order is the order handed to the runner. The optional delegate goes only to
		/// LateJoinFix.
		/// </summary>
		internal static IReadOnlyList<IFixModule> CreateDefaultModules(Func<bool> allowJoiningWhileLanded = null)
		{
			return new IFixModule[]
			{
				new DawnEnemyInfoCloneRepairFix(),
				new FacilityMeltdownHostGuardFix(),
				new LateJoinFix(allowJoiningWhileLanded),
				new NgoSceneSyncNullParentFix(),
				new RadarTargetNameSyncFix(),
				new InteractionLockSafetyFix(),
				new BoomBirdBiggerShipFix()
			};
		}

		private void Awake()
		{
			_harmony = new Harmony(PluginGuid);
			ConfigEntry<bool> allowJoiningWhileLandedEntry = Config.Bind(
				LateJoinConfigSection,
				AllowJoiningWhileLandedConfigKey,
				true,
				"When LateJoinFix is enabled, allow players to join mid-round after the ship has landed (automatically locked during landing and takeoff transitions).");

			// The lambda reads the entry's Value on each call rather than capturing it once at
			// startup.
			IReadOnlyList<IFixModule> modules = CreateDefaultModules(() => allowJoiningWhileLandedEntry.Value);
			Dictionary<string, ConfigEntry<bool>> configToggles = new Dictionary<string, ConfigEntry<bool>>(modules.Count);
			foreach (IFixModule module in modules)
			{
				// Toggles are keyed by module Id; a repeated Id would overwrite the earlier
				// dictionary entry.
				configToggles[module.Id] = Config.Bind(FixesConfigSection, module.Id, true, module.ConfigDescription);
			}

			// The predicate looks up a toggle by Id, so every module passed in must have been
			// bound in the loop above.
			FixModuleRunner.RunModules(
				modules,
				module => configToggles[module.Id].Value,
				_harmony,
				ChainloaderPluginDetector.Instance,
				Logger);
		}
	}
}
