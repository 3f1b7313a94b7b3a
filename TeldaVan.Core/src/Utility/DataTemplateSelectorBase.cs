using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Core.Utility
{
    /// <summary>
    /// Template selector that shows an item in a control chosen by GetControlType; the control
    /// takes the item as its DataContext. A null control type selects no template.
    /// </summary>
    public abstract class DataTemplateSelectorBase : DataTemplateSelector
    {
        private readonly Dictionary<Type, DataTemplate> _templates = new Dictionary<Type, DataTemplate>();

        protected abstract Type GetControlType(object item);

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var type = GetControlType(item);
            if (type == null)
                return null;
            DataTemplate template;
            if (!_templates.TryGetValue(type, out template))
            {
                template = new DataTemplate { VisualTree = new FrameworkElementFactory(type) };
                template.Seal();
                _templates[type] = template;
            }
            return template;
        }
    }
}
