using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using log4net;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Switches the ribbon skin by replacing the Fluent theme dictionary among the application
    /// resources, for example with "Silver", "Blue" or "Black".
    /// </summary>
    public static class StyleManager
    {
        static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string ThemesPath = "/Fluent;component/Themes/";

        /// <summary>
        /// A skin whose dictionary cannot be loaded is logged, and the current skin stays.
        /// </summary>
        public static void ChangeFluentStyle(string styleName)
        {
            var app = Application.Current;
            if (app == null || String.IsNullOrEmpty(styleName))
                return;
            ResourceDictionary theme;
            try
            {
                theme = new ResourceDictionary { Source = new Uri("pack://application:,,," + ThemesPath + "Office2010/" + styleName + ".xaml", UriKind.Absolute) };
            }
            catch (Exception ex)
            {
                _log.Error("Cannot load skin " + styleName, ex);
                return;
            }
            var dictionaries = app.Resources.MergedDictionaries;
            foreach (var old in dictionaries.Where(x => x.Source != null && x.Source.OriginalString.IndexOf(ThemesPath, StringComparison.OrdinalIgnoreCase) >= 0).ToList())
            {
                dictionaries.Remove(old);
            }
            dictionaries.Add(theme);
        }
    }
}
