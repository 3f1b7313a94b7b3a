/*
 * Exposes the main window's open documents as a lazily built collection view for a pane titled
 * "Documents", sorted by connection and then by header text, and grouped by connection.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.MainWindow;

namespace TeldaVan.Core.ListModels
{
    public class DocumentListViewModel : TeldaVan.Core.ContentModels.ToolViewModel
    {
        ICollectionView _collectionView;
        public override string HeaderText
        {
            get
            {
                return "Documents";
            }
        }

        public override string Image
        {
            get
            {
                return "/Images/document_small.png";
            }
        }

        public ICollectionView Documents
        {
            get
            {
                // The view is created once and cached, so the descriptions are added only on first
                // access; GetDefaultView returns the view shared by every binding to the same
                // source collection, so these settings apply wherever AllDocuments is bound
                // through its default view.
                if (_collectionView == null)
                {
                    _collectionView = CollectionViewSource.GetDefaultView(MainWindowModel.Instance.AllDocuments);
                    _collectionView.SortDescriptions.Add(new SortDescription("ConnectionText", ListSortDirection.Ascending));
                    _collectionView.SortDescriptions.Add(new SortDescription("HeaderText", ListSortDirection.Ascending));
                    _collectionView.GroupDescriptions.Add(new PropertyGroupDescription("ConnectionText"));
                }
                return _collectionView;
            }
        }
    }
}
