namespace TeldaVan.RelatedDataSync
{
    /// <summary>
    /// Edits a DbShellStep: the script in an XML editor with folding, and the database it runs in.
    /// </summary>
    public partial class DbShellStepControl : Controls.XmlEditorControlBase
    {
        public DbShellStepControl()
        {
            InitializeComponent();
            InitializeEditor(textEditor);
        }
    }
}
