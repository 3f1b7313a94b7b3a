// Stand-in for Fluent.Ribbon's RibbonGroupBox: a titled group of ribbon controls within a tab.
using System.Windows.Controls;
using System.Windows.Markup;

namespace Fluent
{
	public class RibbonGroupBox : HeaderedItemsControl
	{
		const string Presentation = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'";

		static readonly ControlTemplate GroupTemplate = (ControlTemplate)XamlReader.Parse(
			"<ControlTemplate " + Presentation + " TargetType='HeaderedItemsControl'>" +
			"<Border BorderBrush='#FFD5D5D5' BorderThickness='0,0,1,0' Padding='3,2' Background='{TemplateBinding Background}'>" +
			"<DockPanel>" +
			"<ContentPresenter DockPanel.Dock='Bottom' ContentSource='Header' HorizontalAlignment='Center' TextElement.Foreground='#FF666666'/>" +
			"<ItemsPresenter/>" +
			"</DockPanel>" +
			"</Border>" +
			"</ControlTemplate>");

		// Controls fill columns top to bottom: a large button takes a column, middle ones stack.
		static readonly ItemsPanelTemplate GroupPanel = (ItemsPanelTemplate)XamlReader.Parse(
			"<ItemsPanelTemplate " + Presentation + "><WrapPanel Orientation='Vertical' MaxHeight='72'/></ItemsPanelTemplate>");

		public RibbonGroupBox()
		{
			Template = GroupTemplate;
			ItemsPanel = GroupPanel;
		}
	}
}
