/*
 * Loads the string resource dictionary for the current culture at startup and makes it the only
 * merged dictionary of the application.
 */
using System;
using System.Globalization;
using System.Windows;

namespace GalviTec
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LoadLanguage();
        }

        private void LoadLanguage()
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            ResourceDictionary myResourceDictionary = null;

            // The path is built from the culture name, so "en-US" gives
            // Language\StringResources.en-US.xaml; any load failure is swallowed and leaves the
            // resources as they were.
            try { myResourceDictionary = LoadComponent(
                        new Uri(@"Language\StringResources." + ci.Name + @".xaml ", UriKind.Relative)) as ResourceDictionary; }
            catch { }

            if (myResourceDictionary == null) return;

            // Existing merged dictionaries are cleared first, so the new one replaces them instead
            // of stacking on top.
            if (Resources.MergedDictionaries.Count > 0)
                Resources.MergedDictionaries.Clear();
            Resources.MergedDictionaries.Add(myResourceDictionary);
        }
    }
}
