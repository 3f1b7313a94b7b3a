using TeldaVan.Core.MainWindow;


namespace TeldaVan.Core.ContentModels
{
    /// <summary>
    /// Dummy document is reserved document for ribbon display technique
    /// It does not contain any content
    /// </summary>
    public class DummyDocumentViewModel : DocumentViewModel
    {
        public override string HeaderText
        {
            // Fixed header: the dummy document only reserves a ribbon slot and holds no content.
            get { return "DUMMY"; }
        }
    }
}
