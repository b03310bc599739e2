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
