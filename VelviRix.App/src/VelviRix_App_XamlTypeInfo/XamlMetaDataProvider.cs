namespace VelviRix.App.VelviRix_App_XamlTypeInfo
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2506")]
    [System.Diagnostics.DebuggerNonUserCode]
    [WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IXamlMetadataProvider")]
    [WinRT.WinRTExposedType(typeof(WinRT.VelviRixVtableClasses.VelviRix_App_VelviRix_App_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails))]
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private global::VelviRix.App.VelviRix_App_XamlTypeInfo.XamlTypeInfoProvider _provider;

        private global::VelviRix.App.VelviRix_App_XamlTypeInfo.XamlTypeInfoProvider Provider
        {
            get
            {
                if (_provider is null)
                {
                    _provider = new global::VelviRix.App.VelviRix_App_XamlTypeInfo.XamlTypeInfoProvider();
                }
                return _provider;
            }
        }

        [global::Windows.Foundation.Metadata.DefaultOverloadAttribute]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return Provider.GetXamlTypeByType(type);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return Provider.GetXamlTypeByName(fullName);
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }
}
