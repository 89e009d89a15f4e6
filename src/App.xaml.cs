/*
 * Stores the application instance in a static property at startup and loads the string resources
 * for the UI language, which is Japanese, English or Korean, with English for any other language.
 * The dictionary replaces the first merged dictionary and is also handed to Solrivik.Resources.
 */
using System;
using System.Globalization;
using System.Windows;

namespace Solrivik
{
    public partial class App : Application
    {
        public static App Instance { get; private set; }

        public App()
        {
            InitializeComponent();

            Instance = this;

            var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (language != "ja" && language != "en" && language != "ko")
            {
                language = "en";
            }
            var dictionary = new ResourceDictionary() { Source = new Uri("Resources/StringResource." + language + ".xaml", UriKind.Relative) };
            Resources.MergedDictionaries[0] = dictionary;
            Solrivik.Resources.Strings = dictionary;
        }
    }
}
