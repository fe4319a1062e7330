/*
 * Binds the DawnInfo property of the IDawnObject interface at runtime and exposes it as three
 * reflective operations: a type test, a get and a set. TryCreate finds the interface through
 * IPluginDetector by full name and assembly name. TryCreateFromInterfaceType then requires both a
 * getter and a setter before constructing, so every created accessor holds both MethodInfos.
 * Callers check IsDawnObject before calling GetDawnInfo or SetDawnInfo, because invoking an
 * interface accessor on an object that does not implement the interface throws inside reflection.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Reflective accessor for the DawnLib <c>IDawnObject.DawnInfo</c> property so
    /// ModpackFixes does not require DawnLib as a compile-time assembly reference.
    /// Property metadata is resolved lazily in <see cref="TryCreate"/>.
    /// </summary>
    internal sealed class DawnInfoPropertyAccessor
    {
        /// <summary>
        /// Both names go to IPluginDetector.FindType. If it returns null, TryCreate fails with a
        /// 'not found' reason and the module stays inactive.
        /// </summary>
        public const string DawnObjectInterfaceFullName = "Dawn.Interfaces.IDawnObject";
        public const string DawnInterfacesAssemblyName = "com.github.teamxiaolan.dawnlib.interfaces";
        public const string DawnInfoPropertyName = "DawnInfo";

        /// <summary>
        /// Used only for the IsInstanceOfType test. The getter and setter come from the interface,
        /// so they work only on objects that implement it.
        /// </summary>
        private readonly Type _dawnObjectInterfaceType;
        private readonly MethodInfo _getter;
        private readonly MethodInfo _setter;

        public DawnInfoPropertyAccessor(Type dawnObjectInterfaceType, PropertyInfo dawnInfoProperty)
        {
            _dawnObjectInterfaceType = dawnObjectInterfaceType ?? throw new ArgumentNullException(nameof(dawnObjectInterfaceType));
            if (dawnInfoProperty == null)
            {
                throw new ArgumentNullException(nameof(dawnInfoProperty));
            }

            // GetGetMethod(true) and GetSetMethod(true) include non-public accessors, matching the
            // NonPublic flag used when the property is looked up.
            _getter = dawnInfoProperty.GetGetMethod(true)
                      ?? throw new ArgumentException(
                          "Property '" + dawnInfoProperty.Name + "' has no getter.",
                          nameof(dawnInfoProperty));
            _setter = dawnInfoProperty.GetSetMethod(true)
                      ?? throw new ArgumentException(
                          "Property '" + dawnInfoProperty.Name + "' has no setter.",
                          nameof(dawnInfoProperty));
        }

        /// <summary>
        /// Locates the DawnLib <c>IDawnObject</c> contract and resolves its
        /// <c>DawnInfo</c> accessors without taking a compile-time reference to DawnLib.
        /// </summary>
        public static bool TryCreate(IPluginDetector pluginDetector, out DawnInfoPropertyAccessor? accessor, out string failureReason)
        {
            Type? interfaceType = pluginDetector.FindType(
                DawnObjectInterfaceFullName,
                DawnInterfacesAssemblyName);
            if (interfaceType == null)
            {
                accessor = null;
                failureReason = "type '" + DawnObjectInterfaceFullName + "' was not found";
                return false;
            }

            return TryCreateFromInterfaceType(interfaceType, out accessor, out failureReason);
        }

        public static bool TryCreateFromInterfaceType(Type interfaceType, out DawnInfoPropertyAccessor? accessor, out string failureReason)
        {
            // Instance properties of either visibility are searched. A missing property, or one
            // lacking either accessor, returns false with a reason instead of letting the
            // constructor throw.
            PropertyInfo? property = interfaceType.GetProperty(
                DawnInfoPropertyName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null || property.GetGetMethod(true) == null || property.GetSetMethod(true) == null)
            {
                accessor = null;
                failureReason = "property '" + DawnInfoPropertyName + "' with getter/setter was not found on '" +
                                interfaceType.FullName + "'";
                return false;
            }

            accessor = new DawnInfoPropertyAccessor(interfaceType, property);
            failureReason = string.Empty;
            return true;
        }

        public bool IsDawnObject(object instance)
        {
            // A null instance yields false rather than an exception.
            return instance != null && _dawnObjectInterfaceType.IsInstanceOfType(instance);
        }

        public object? GetDawnInfo(object instance)
        {
            // Invoking the interface getter dispatches to the object's own implementation.
            // Exceptions raised inside it arrive wrapped in TargetInvocationException.
            return _getter.Invoke(instance, null);
        }

        public void SetDawnInfo(object instance, object dawnInfo)
        {
            // The value is passed as-is. If its type does not fit the property, the invoke throws
            // ArgumentException.
            _setter.Invoke(instance, new object?[] { dawnInfo });
        }
    }
}
