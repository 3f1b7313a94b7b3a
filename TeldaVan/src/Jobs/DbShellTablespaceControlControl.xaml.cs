/*
 * Editor view for a DbShell tablespace; the XAML must load first so textEditor exists before the
 * XML editor base class sets it up.
 */
using ICSharpCode.AvalonEdit.Document;

namespace TeldaVan.Jobs
{
	/// <summary>
	/// Interaction logic for DbShellTablespaceControlControl.xaml
	/// </summary>
	public partial class DbShellTablespaceControlControl : Controls.XmlEditorControlBase
	{
		public DbShellTablespaceControlControl()
		{
			InitializeComponent();
			InitializeEditor(textEditor);
		}
	}
}
