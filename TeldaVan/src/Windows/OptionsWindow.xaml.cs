/*
 * Builds the options tabs at run time from settings objects. Each settings page, plus the two
 * project pages when a project is open, becomes a tab with a grid of one label and one bound
 * editor per simple read-write property. The constructor numbers the pages in the order they
 * arrive, so that AddPage inserts each one at its position, and then selects the start tab. The
 * editors bind two-way to the settings objects themselves, so edits change those objects at once,
 * and OK only closes the window with a true result.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TeldaVan.Core.ContentModels;

namespace TeldaVan.Windows
{
    /// <summary>
    /// The options (OptionsModel): one page per settings group, each listing the group's settings
    /// with an editor by type, plus the project's settings, packages and WMS layers. The caller
    /// saves on OK and rolls back on Cancel.
    /// </summary>
    public partial class OptionsWindow : Themes.WindowBase
    {
        public OptionsWindow(OptionsModel model)
        {
            InitializeComponent();
            DataContext = model;
            int index = 0;
            // The page name is the type name without "Settings": a type named GeneralSettings
            // gives General. That name becomes the tab's Tag, which StartPage is matched against.
            model.EnumPages(pg => AddPage(index++, pg.GetType().Name.Replace("Settings", ""), pg));
            if (model.IsProject)
            {
                AddPage(index++, "Project_General", model.Project_General);
                AddPage(index++, "Project_DataFormatSettings", model.Project_DataFormatSettings);
            }
            var start = tabPages.Items.OfType<TabItem>().FirstOrDefault(x => (string)x.Tag == model.StartPage);
            // If no tab's Tag equals StartPage, the first item in the tab list is shown.
            tabPages.SelectedItem = start ?? tabPages.Items[0];
        }

        private void AddPage(int index, string name, object settings)
        {
            var grid = new Grid { Margin = new Thickness(5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // DeclaredOnly leaves out properties inherited from base classes, and indexers are
            // skipped. A property of any type that IsSimple rejects gets no row.
            var props = settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType));
            foreach (var prop in props)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // A space goes between a lower-case letter and the capital after it, so ShowGrid
                // is labelled "Show Grid:".
                var label = new Label { Content = Regex.Replace(prop.Name, "(?<=[a-z])(?=[A-Z])", " ") + ":" };
                var editor = CreateEditor(prop, settings);
                Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                Grid.SetRow(editor, grid.RowDefinitions.Count - 1);
                Grid.SetColumn(editor, 1);
                grid.Children.Add(label);
                grid.Children.Add(editor);
            }
            // For example, Project_DataFormatSettings becomes "Project: DataFormat" and then
            // "Project: Data Format". The Tag keeps the raw name.
            var header = Regex.Replace(name.Replace("_", ": ").Replace("Settings", ""), "(?<=[a-z])(?=[A-Z])", " ");
            // Insert puts the generated pages ahead of any tabs already in the list, in the order
            // they were numbered.
            tabPages.Items.Insert(index, new TabItem { Header = header, Tag = name, Content = new ScrollViewer { Content = grid } });
        }

        private static bool IsSimple(Type type)
        {
            // A nullable type counts as its underlying type, so an int? property gets an editor
            // just as an int does.
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(TimeSpan);
        }

        private static FrameworkElement CreateEditor(PropertyInfo prop, object settings)
        {
            var binding = new Binding(prop.Name) { Source = settings, Mode = BindingMode.TwoWay };
            var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            FrameworkElement editor;
            if (type == typeof(bool))
            {
                editor = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
                editor.SetBinding(CheckBox.IsCheckedProperty, binding);
            }
            else if (type.IsEnum)
            {
                // The list offers every value of the enum type, and the selected value is written
                // straight back to the property.
                editor = new ComboBox { ItemsSource = Enum.GetValues(type) };
                editor.SetBinding(ComboBox.SelectedItemProperty, binding);
            }
            else
            {
                // Written as typed, so an edit is kept when Enter closes the window.
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                editor = new TextBox();
                editor.SetBinding(TextBox.TextProperty, binding);
            }
            editor.Margin = new Thickness(0, 2, 0, 2);
            return editor;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
