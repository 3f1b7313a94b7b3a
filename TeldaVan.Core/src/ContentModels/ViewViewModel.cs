/*
 * Document view model for a database view's data, keyed by the view's schema-qualified name.
 * Redisplay looks the view up in the connection's structure and clears both View and Display when
 * the view is missing or has no query info. Structure converts the view's query info into table
 * form on each read.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Project;
using TeldaVan.Core.ProjectItems;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.MainWindow;


namespace TeldaVan.Core.ContentModels
{
    public class ViewViewModel : TableDataViewModelBase
    {
        public ViewInfo View { get; set; }

        /// <summary>
        /// Persisted name; the parameterless constructor leaves View null until Redisplay finds it
        /// again from this name.
        /// </summary>
        [XmlElem]
        public NameWithSchema ViewName { get; set; }


        public ViewViewModel(ViewInfo view, DatabaseConnectionBase connection)
            : base(connection)
        {
            View = view;
            ViewName = view.FullName;
            Redisplay();
        }

        public ViewViewModel()
            : base(null)
        {
        }

        public override string HeaderText
        {
            get { return ViewName.ToString(); }
        }

        public override string GetShortName()
        {
            return ViewName.Name;
        }

        public override string Image
        {
            get
            {
                if (Display == null && DocumentShouldBeVisible)
                {
                    return "/Images/view_cross_small.png";
                }
                return "/Images/viewsmall.png";
            }
        }

        public override TableInfo Structure
        {
            get
            {
                // Requires View to be set, but View is null after a failed Redisplay.
                return View.QueryInfo.ToTableInfo(false);
            }
        }

        public override string GetContentKey(bool includeConnection)
        {
            return CreateContentKey(includeConnection, "view", "name", ViewName.Name, "schema", ViewName.Schema);
        }

        public override void Redisplay()
        {
            ViewInfo t = null;
            if (DataConnection != null && DataConnection.Structure != null)
            {
                t = DataConnection.Structure.FindViewLike(ViewName.Schema, ViewName.Name);
            }
            // A view without query info cannot be displayed, so it is handled like a missing view.
            if (t == null || t.QueryInfo == null)
            {
                View = null;
                Display = null;
                return;
            }

            View = t;
            // Unlike the table document, no connection is passed here, and the column layout is
            // always taken from the main window.
            Display = new TableDataDisplay(t, MainWindowModel.Instance.GetNotNullColumnLayout(this), DataConnection.LinkedInfo);
        }

        public override AppObject AssociatedAppObject
        {
            get
            {
                // A new app object is built on each read, and the connection item is attached only
                // when the connection is a DatabaseConnection.
                if (View == null)
                    return null;
                ViewAppObject table = new ViewAppObject(View);
                DatabaseConnection conn = DataConnection as DatabaseConnection;
                if (conn != null)
                    table.Connection = conn.Item;
                return table;
            }
        }

        public override string ToolTipText
        {
            get
            {
                return StringTool.JoinLines("View " + ViewName, DatabaseToolTipText);
            }
        }

    }
}
