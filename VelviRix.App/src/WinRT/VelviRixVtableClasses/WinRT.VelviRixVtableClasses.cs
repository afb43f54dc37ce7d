/*
 * Each class lists the COM interfaces that a managed object of a given type exposes when it is
 * handed to native XAML code, as pairs of interface ID and vtable pointer. The framework calls
 * back into the managed overrides through these interfaces. A type is linked to its list by a
 * WinRTExposedType attribute that names the class, as XamlMetaDataProvider does. Visual controls
 * and pages carry the element and composition override interfaces, binding objects carry the
 * connector interfaces, and metadata objects carry the XAML type-system interfaces.
 * GetExposedInterfaces builds a new array on each call and holds no state.
 */
namespace WinRT.VelviRixVtableClasses
{
    /// <summary>
    /// Control-level set: overrides for UIElement, FrameworkElement and Control, plus the
    /// composition animation and visual element interfaces. It has no Page or connector entries, so
    /// this list offers no component connector.
    /// </summary>
    internal sealed class VelviRix_App_Controls_RemainingRingWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // An entry removed from this array is no longer offered by this list, and native calls
            // into the overrides that entry carries can't reach the managed object through it.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// Exposes only the markup extension overrides interface, through which native XAML reaches the
    /// type's value-providing override.
    /// </summary>
    internal sealed class VelviRix_App_Core_LWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // One entry: through this list the type takes no part in layout or rendering.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IMarkupExtensionOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IMarkupExtensionOverridesMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// This binding object needs only the component connector, which native XAML calls to hook up
    /// named elements and events by connection ID.
    /// </summary>
    internal sealed class VelviRix_App_Views_ShellPage_ShellPage_obj1_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // A single entry is enough because this object exposes nothing for layout or
            // rendering.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// Bindings inside a data template add the data template extension and data template component
    /// interfaces to the connector. XAML uses these to drive binding updates as template items are
    /// created, reused and rendered in phases.
    /// </summary>
    internal sealed class VelviRix_App_Views_AnnouncementsPage_AnnouncementsPage_obj16_BindingsWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // The template-specific interfaces come first, and the connector entry is the same one
            // the non-template binding object exposes.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// Page-level set: the same element, composition and control overrides as a control, plus Page
    /// overrides for navigation callbacks and the component connector for wiring up the page's
    /// markup.
    /// </summary>
    internal sealed class VelviRix_App_Views_HomePageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// Exposes IXamlType, so native XAML can ask this object for type information such as its name,
    /// base type and members.
    /// </summary>
    internal sealed class VelviRix_App_VelviRix_App_XamlTypeInfo_XamlSystemBaseTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // One entry only: this object is not a UI element, so no override interfaces are
            // listed.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// The application object exposes its lifecycle overrides and also the metadata provider, so
    /// XAML can resolve the app's own types through the application itself.
    /// </summary>
    internal sealed class VelviRix_App_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // Application overrides come first, giving native code the launch callback, and the
            // metadata provider follows.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// XamlMetaDataProvider is linked here through its attribute. It exposes only the metadata
    /// provider interface, through which native XAML calls GetXamlType and GetXmlnsDefinitions.
    /// </summary>
    internal sealed class VelviRix_App_VelviRix_App_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // The same provider interface also appears in the application's set, so either object
            // can be asked for XAML metadata through it.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// Exposes IXamlMember, the per-property description that native XAML reads and writes values
    /// through.
    /// </summary>
    internal sealed class VelviRix_App_VelviRix_App_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // A member object answers property lookups only, so it carries no other interfaces.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr },
            };
        }
    }

    /// <summary>
    /// Same element and control overrides as the page set but without the Page overrides entry,
    /// ending with the component connector used to wire up this type's markup.
    /// </summary>
    internal sealed class VelviRix_App_Views_ShellPageWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // Each overrides interface stands for one base class in the element chain, UIElement
            // through Control, and native code calls overrides through the matching one.
            return new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[]
            {
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID, Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr },
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID, Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr },
            };
        }
    }
}
