using GalaSoft.MvvmLight.Messaging;
using FastWpfGrid;
using TeldaVan.Core.Utility;
using TeldaVan.Core.QueryDesign;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Scroll to pointed column
    /// </summary>
    public class ShowCurrentColumn
    {
        /// <summary>
        /// The subquery model whose current column the view should scroll to.
        /// </summary>
        public QueryDesignSubqueryModel Model;
    }
}
