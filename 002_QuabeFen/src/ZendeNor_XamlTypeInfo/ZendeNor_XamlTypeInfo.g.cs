#pragma warning disable 1591
#pragma warning disable 1998
#pragma warning disable 8019
#pragma warning disable 8305

namespace QuabeFen.ZendeNor_XamlTypeInfo
{
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate object CreateFromStringMethod(string args);
    internal delegate object Getter(object instance);
    internal delegate object Activator();
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);
    internal delegate void Setter(object instance, object value);
}

namespace QuabeFen.ZendeNor_XamlTypeInfo
{
    /// <summary>
    /// Main class for providing metadata for the app or library
    /// </summary>
    public sealed class XamlMetaDataProvider : global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private readonly global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypes = new();

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return type == null ? null : GetXamlType(type.FullName);
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }
            if (!_xamlTypes.TryGetValue(fullName, out var xamlType))
            {
                var type = global::System.AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
                xamlType = type == null ? null : new XamlUserType(type);
                _xamlTypes[fullName] = xamlType;
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return new global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[0];
        }
    }

    internal sealed class XamlUserType : global::Microsoft.UI.Xaml.Markup.IXamlType
    {
        public XamlUserType(global::System.Type type)
        {
            UnderlyingType = type;
        }

        public string FullName => UnderlyingType.FullName;
        public global::System.Type UnderlyingType { get; }
    }
}
