using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.TreeModel;


namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Send message asking for currently selected tree nodes
    /// </summary>
    public class GetSelectedTreeNodes
    {
        /// <summary>
        /// The receiver fills Nodes; the sender reads it back after Send returns.
        /// </summary>
        public TreeManager Manager;

        public List<TreeNodeBase> Nodes = new List<TreeNodeBase>();
    }
}
