using System.Xml.Linq;

namespace Solrivik.Tests;

/// <summary>
/// Hands the shipped en string table to Resources, as App does on Windows.
/// </summary>
public static class StringTable
{
    private static readonly object gate = new();

    public static void Load()
    {
        lock (gate)
        {
            if (Resources.Strings != null)
                return;
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            var path = Path.Combine(AppContext.BaseDirectory, "StringResource.en.xaml");
            Resources.Strings = XDocument.Load(path).Root.Elements()
                .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);
        }
    }
}
