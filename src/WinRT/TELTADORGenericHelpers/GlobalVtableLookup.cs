/*
 * Registers two lookup callbacks with the C#/WinRT ComWrappers support when the module loads, so
 * that two read-only list types can be marshalled to Windows Runtime. For either of those types,
 * the vtable lookup supplies IList and IEnumerable interface entries and the class-name lookup
 * reports the bindable vector name. For every other type, both lookups return null. Because
 * registration runs in a module initializer, it happens before code in this assembly runs.
 */
using System;
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.ComWrappers;
using ABI.System.Collections;

namespace WinRT.TELTADORGenericHelpers
{
    /// <summary>
    /// Startup code that will allow the provided projections to be ComWrappers marshallable.
    /// </summary>
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// Registers the type tables with ComWrappers.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        /// <summary>
        /// Gets the set of <see cref="ComInterfaceEntry"/> values for a given type.
        /// </summary>
        /// <param name="type">The input type to check for.</param>
        /// <returns>The set of <see cref="ComInterfaceEntry"/> values for <paramref name="type"/>, if available.</returns>
        private static ComInterfaceEntry[] LookupVtableEntries(Type type)
        {
            // Matching uses the exact, case-sensitive full-name text of the type, so a type under
            // any other name, including a derived type, falls through to null.
            if (type.ToString() == "System.Collections.Specialized.ReadOnlyList" || type.ToString() == "System.Collections.Specialized.SingleItemReadOnlyList") return [
                new ComInterfaceEntry
                {
                    IID = global::ABI.System.Collections.IListMethods.IID,
                    Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr
                },
                new ComInterfaceEntry
                {
                    IID = global::ABI.System.Collections.IEnumerableMethods.IID,
                    Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr
                }
            ];
            // Null tells the caller that this lookup has no entries for the type.
            return null;
        }

        /// <summary>
        /// Gets the Windows Runtime class name for a given type.
        /// </summary>
        /// <param name="type">The input type to check for.</param>
        /// <returns>The Windows Runtime class name for <paramref name="type"/>, if available.</returns>
        private static string LookupRuntimeClassName(Type type)
        {
            // These are the same two names checked in LookupVtableEntries, so a type given the
            // IList entries is also reported under the bindable vector name; keep the two checks
            // in step.
            if (type.ToString() == "System.Collections.Specialized.ReadOnlyList" || type.ToString() == "System.Collections.Specialized.SingleItemReadOnlyList") return "Microsoft.UI.Xaml.Interop.IBindableVector";
            return null;
        }
    }
}
