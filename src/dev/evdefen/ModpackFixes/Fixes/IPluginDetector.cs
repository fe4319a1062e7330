/*
 * Reports which BepInEx plugins the chainloader has registered, and finds types in already-loaded
 * assemblies by full name, so fix modules can reach another mod's types by reflection.
 * ChainloaderPluginDetector answers plugin checks from Chainloader.PluginInfos and passes type
 * lookups to TypeResolver. TypeResolver searches the assemblies in the current AppDomain. It tries
 * assemblies with a preferred name first, then every loaded assembly in the order the runtime
 * returns them.
 */
using BepInEx.Bootstrap;
using System;
using System.Linq;
using System.Reflection;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Tells the fix modules which plugins are loaded and finds their types by name, so no module
    /// takes a compile-time reference to the mod it targets.
    /// </summary>
    internal interface IPluginDetector
    {
        bool IsPluginLoaded(string pluginGuid);

        Type? FindType(string fullTypeName, string? preferredAssemblyName = null);
    }

    /// <summary>
    /// Production implementation that delegates to BepInEx Chainloader.
    /// </summary>
    internal sealed class ChainloaderPluginDetector : IPluginDetector
    {
        /// <summary>
        /// Shared instance; the class has no fields, so one instance serves every caller.
        /// </summary>
        public static readonly ChainloaderPluginDetector Instance = new ChainloaderPluginDetector();

        public bool IsPluginLoaded(string pluginGuid)
        {
            // Returns false instead of throwing while PluginInfos is still null.
            return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(pluginGuid);
        }

        public Type? FindType(string fullTypeName, string? preferredAssemblyName = null)
        {
            return TypeResolver.FindLoadedType(fullTypeName, preferredAssemblyName);
        }
    }

    internal static class TypeResolver
    {
        public static Type? FindLoadedType(string fullTypeName, string? preferredAssemblyName = null)
        {
            if (string.IsNullOrWhiteSpace(fullTypeName))
            {
                return null;
            }

            // Snapshot of the assemblies loaded at call time; an assembly loaded later is only
            // seen by a later call.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (!string.IsNullOrWhiteSpace(preferredAssemblyName))
            {
                foreach (Assembly assembly in assemblies)
                {
                    string? assemblyName = assembly.GetName().Name;
                    // Names compare case-insensitively. A matching assembly that lacks the type
                    // falls through to the full scan below, which checks that assembly again.
                    if (!string.Equals(assemblyName, preferredAssemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Type? preferredType = TryGetTypeFromAssembly(assembly, fullTypeName);
                    if (preferredType != null)
                    {
                        return preferredType;
                    }
                }
            }

            foreach (Assembly assembly in assemblies)
            {
                Type? resolved = TryGetTypeFromAssembly(assembly, fullTypeName);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            return null;
        }

        private static Type? TryGetTypeFromAssembly(Assembly assembly, string fullTypeName)
        {
            try
            {
                // Exact, case-sensitive lookup by full name; with throwOnError false, a missing
                // type gives null instead of an exception.
                Type? direct = assembly.GetType(fullTypeName, throwOnError: false, ignoreCase: false);
                if (direct != null)
                {
                    return direct;
                }
            }
            catch (ReflectionTypeLoadException reflectionEx)
            {
                // If the lookup throws ReflectionTypeLoadException, the Types array is searched
                // for an ordinal full-name match, skipping the null entries left for types that
                // failed to load.
                return reflectionEx.Types.FirstOrDefault(t => t != null && string.Equals(t.FullName, fullTypeName, StringComparison.Ordinal));
            }
            catch
            {
                // Ignore malformed/missing assemblies.
            }

            return null;
        }
    }
}
