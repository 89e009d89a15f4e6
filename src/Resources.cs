using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Solrivik
{
    /// <summary>
    /// <para>[JA]</para>
    /// <para>文字列リソースとアイコン</para>
    /// <para>[EN]</para>
    /// <para>String resources and icons</para>
    /// </summary>
    public class Resources
    {
        public static Resources Instance { get; } = new Resources();

        /// <summary>
        /// The string table of the UI language; App hands in the StringResource dictionary it loads.
        /// </summary>
        public static IDictionary Strings { get; set; }

        public string this[string key] => Get(key);

        /// <summary>
        /// A key that the table does not hold is an error, not the key echoed back.
        /// </summary>
        public static string Get(string key)
        {
            return Strings[key] as string ?? throw new KeyNotFoundException(key);
        }

        public static ImageSource GetIcon(string name)
        {
            return new BitmapImage(new Uri("pack://application:,,,/Resources/Icons/" + name));
        }
    }

    /// <summary>
    /// Inside a window, Resources names the inherited FrameworkElement.Resources; these hand on to Solrivik.Resources.
    /// </summary>
    public static class ResourceDictionaryExtension
    {
        public static string Get(this ResourceDictionary dictionary, string key) => Resources.Get(key);

        public static ImageSource GetIcon(this ResourceDictionary dictionary, string name) => Resources.GetIcon(name);
    }
}
