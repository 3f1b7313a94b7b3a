namespace TeldaVan.Jobs
{
	/// <summary>
	/// Interaction logic for SqlScriptStepControl.xaml
	/// </summary>
	public partial class SqlScriptStepControl : Controls.EditorControlBase
	{
		/// <summary>
		/// The XAML must be loaded first so the named editor is set.
		/// </summary>
		public SqlScriptStepControl()
		{
			InitializeComponent();
			InitializeEditor(textEditor);
		}
	}
}
