/*
 * XAML markup extension that provides a new RelayCommand on each use. Its execute action does
 * nothing and its CanExecute always returns false, so bound controls are disabled.
 */
using System;
using System.Windows.Markup;

namespace TeldaVan.Converters
{
    public class NullCommandExtension: MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new Core.Utility.RelayCommand(p=>{ }, p=>{ return false; });                       
        }
    }
}
