/*
 * Registers two lookups with the C#/WinRT ComWrappers support when the module loads, so that
 * certain library types passed to native code get COM interface entries and a Windows Runtime
 * class name. Both lookups match on the same type names and must stay in step. The HTTP message
 * types are exposed as IDisposable, which projects as IClosable. The two read-only list types are
 * exposed as the non-generic IList and IEnumerable, which project as IBindableVector. Any other
 * type gets null from both.
 */
namespace WinRT.VelviRixGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// Module initializers run before any other code in this assembly, so both lookups are in
        /// place before the first object crosses to native code.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }

        // Returns the COM interface entries to expose for the given managed type.
        private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
        {
            // Matching is by full type name string, so the listed types need not be referenced
            // directly.
            string name = type.ToString();

            if (name == "System.Net.Http.HttpResponseMessage" ||
                name == "System.Net.Http.HttpRequestMessage")
            {
                return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                {
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.System.IDisposableMethods.IID, Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr },
                };
            }

            if (name == "System.Collections.Specialized.ReadOnlyList" ||
                name == "System.Collections.Specialized.SingleItemReadOnlyList")
            {
                return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
                {
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.System.Collections.IListMethods.IID, Vtable = global::ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr },
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.System.Collections.IEnumerableMethods.IID, Vtable = global::ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr },
                };
            }

            // Null means this lookup supplies no entries for the type.
            return null;
        }

        // Returns the Windows Runtime type name for the given managed type.
        private static string LookupRuntimeClassName(global::System.Type type)
        {
            string name = type.ToString();

            if (name == "System.Net.Http.HttpResponseMessage" ||
                name == "System.Net.Http.HttpRequestMessage")
            {
                return "Windows.Foundation.IClosable";
            }

            if (name == "System.Collections.Specialized.ReadOnlyList" ||
                name == "System.Collections.Specialized.SingleItemReadOnlyList")
            {
                return "Microsoft.UI.Xaml.Interop.IBindableVector";
            }

            // Null means this lookup gives the type no runtime class name.
            return null;
        }
    }
}
