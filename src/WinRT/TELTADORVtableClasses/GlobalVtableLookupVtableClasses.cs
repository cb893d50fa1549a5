/*
 * Defines one IWinRTExposedTypeDetails class for each projected app type. Each class returns the
 * fixed list of COM interface entries that its type exposes to Windows Runtime, where each entry
 * pairs an interface ID with its ABI vtable pointer. A type points to its details class through
 * WinRTExposedTypeAttribute, as App does, and ComWrappers asks that class for the entries when it
 * wraps an instance. Every call builds a new array, and the classes share no state.
 */
using System.Runtime.CompilerServices;
using static System.Runtime.InteropServices.ComWrappers;
using ABI.Microsoft.UI.Composition;
using ABI.Microsoft.UI.Xaml;
using ABI.Microsoft.UI.Xaml.Controls.Primitives;
using ABI.Microsoft.UI.Xaml.Markup;

namespace WinRT.TELTADORVtableClasses
{
    /// <summary>
    /// Details for the XAML member type info class, which exposes IXamlMember alone.
    /// </summary>
    sealed class TELTADOR_TELTADOR_Node_XamlTypeInfo_XamlMemberWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        /// <summary>
        /// The array is built on each call rather than cached, so a caller that changes it affects
        /// only its own copy.
        /// </summary>
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new ComInterfaceEntry
                {
                    // The IID tells native callers which interface they get, and the paired vtable
                    // routes their calls to the managed implementation.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                }];
        }
    };
    /// <summary>
    /// NodeWindow exposes only IComponentConnector, the interface XAML loading calls to connect
    /// named elements and event handlers to the window.
    /// </summary>
    sealed class TELTADOR_NodeWindowWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        /// <summary>
        /// Without this entry, native XAML loading could not query the window for
        /// IComponentConnector.
        /// </summary>
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new ComInterfaceEntry
                {
                    // Connector IID and its ABI vtable pointer.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                }];
        }
    };
    /// <summary>
    /// PaymentWindow exposes seven interfaces: the override interfaces of UIElement,
    /// FrameworkElement, Control and ContentControl, and three composition interfaces. With these,
    /// the framework can call the window's overrides and treat it as an animatable visual element.
    /// </summary>
    sealed class TELTADOR_PaymentWindowWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new ComInterfaceEntry
                {
                    // If an entry is left out, the native side cannot find that interface on the
                    // object, and calls through it fail.
                    IID = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
                }
                ,
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
                }
                ,
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
                }
                ,
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                    Vtable = global::ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
                }
                ,
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
                }
                ,
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
                }
                ,
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Controls.IContentControlOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Controls.IContentControlOverridesMethods.AbiToProjectionVftablePtr
                }];
        }
    };
    /// <summary>
    /// Details for the XAML user type info class, which exposes IXamlType so XAML parsing can query
    /// type information through it.
    /// </summary>
    sealed class TELTADOR_TELTADOR_Node_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new ComInterfaceEntry
                {
                    // IXamlType IID and its ABI vtable pointer.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                }];
        }
    };
    /// <summary>
    /// App exposes IApplicationOverrides, through which the framework reaches OnLaunched, and
    /// IXamlMetadataProvider, through which XAML type lookups reach the app.
    /// </summary>
    sealed class TELTADOR_AppWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.IApplicationOverridesMethods.AbiToProjectionVftablePtr
                }
                ,
                new ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                }];
        }
    }
    /// <summary>
    /// The metadata provider class exposes the same IXamlMetadataProvider entry as App's second
    /// entry, since App forwards its lookups to an instance of this class.
    /// </summary>
    sealed class TELTADOR_TELTADOR_Node_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : IWinRTExposedTypeDetails
    {
        public ComInterfaceEntry[] GetExposedInterfaces()
        {
            return [
                new ComInterfaceEntry
                {
                    // Metadata provider IID and its ABI vtable pointer.
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                }];
        }
    };
}
