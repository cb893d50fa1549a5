/*
 * Application class for the node window app. In preview mode (Program.Preview), it picks a light
 * or dark theme from the command-line arguments and turns unhandled exceptions into a reported
 * failure followed by exit. Outside preview mode, exceptions get the default handling. On launch
 * it creates a NodeWindow and either starts its preview or activates it, and any exception during
 * that is reported and ends the app. The remaining members load App.xaml at most once and forward
 * XAML type lookups to a metadata provider that is created on first use.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using TELTADOR.TELTADOR_Node_XamlTypeInfo;
using WinRT;

namespace TELTADOR
{
     /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    [WinRTExposedTypeAttribute(typeof(global::WinRT.TELTADORVtableClasses.TELTADOR_AppWinRTTypeDetails))]
    [WinRTRuntimeClassName("Microsoft.UI.Xaml.IApplicationOverrides")]
    public sealed class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        /// <summary>
        /// Reference to the window created in OnLaunched; it stays null if construction throws.
        /// </summary>
        NodeWindow? main;
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            if (Program.Preview)
            {
                // If "--dark" appears anywhere among the arguments, the dark theme is used;
                // otherwise light. RequestedTheme can only be set during startup, which is why
                // this step is in the constructor.
                RequestedTheme = Program.Args.Contains("--dark") ? ApplicationTheme.Dark : ApplicationTheme.Light;
            }

            InitializeComponent();
            UnhandledException += (_, e) =>
            {
                // Outside preview mode, the exception stays unhandled, so the default handling
                // applies.
                if (!Program.Preview) return;

                // Marking the exception handled stops the default crash path; the handler then
                // reports through Program.Fail and exits explicitly.
                e.Handled = true;
                Program.Fail(e.Exception);
                Exit();
            };
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                // The window is stored before it is shown, so the app holds a reference to it from
                // this point on.
                main = new NodeWindow();

                // In preview mode, StartPreview is called in place of Activate.
                if (Program.Preview) main.StartPreview();
                else main.Activate();
            }
            catch (Exception exception)
            {
                // A failure while creating or showing the window is reported and then the app
                // exits, in both preview and normal mode, instead of staying alive with no window.
                Program.Fail(exception);
                Exit();
            }
        }

        #pragma warning disable 0105, 1591
        /// <summary>
        /// XamlGeneratedCreateApplicationInstance()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal static void XamlGeneratedCreateApplicationInstance()
        {
            _XamlGeneratedCreateApplicationInstance();
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private static void _XamlGeneratedCreateApplicationInstance()
        {
                // Constructing App runs the theme choice and handler setup in the constructor
                // above; the instance is not stored here.
                new global::TELTADOR.App();
        }
        /// <summary>
        /// Set on the first InitializeComponent call so App.xaml is loaded only once, even if the
        /// method is called again.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private TELTADOR_Node_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                // The provider is created on the first lookup and reused by all three forwarding
                // methods below.
                if (__appProvider == null)
                {
                    __appProvider = new TELTADOR_Node_XamlTypeInfo.XamlMetaDataProvider();
                }

                return __appProvider;
            }
        }

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocater = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocater);
        }
        /// <summary>
        /// GetXamlType(Type)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            // Each lookup method forwards unchanged to the shared provider and returns its result
            // as is.
            return _AppProvider.GetXamlType(type);
        }

        /// <summary>
        /// GetXamlType(String)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        /// <summary>
        /// GetXmlnsDefinitions()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }
        /// <summary>
        /// Backing field for _AppProvider; it is null until the first lookup.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.0")]
        private TELTADOR_Node_XamlTypeInfo.XamlMetaDataProvider? __appProvider;
    }
}
