/*
 * Describes one tree folder for CollectionTreeNode: its label, its icon and a delegate that
 * produces the child objects. It can also carry a new-object command, a context menu holder and
 * the analysis phase its contents depend on. All fields are readonly and set once in the
 * constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.TreeModel
{
    public class TreeCollection
    {
        public readonly String Text;
        /// <summary>
        /// Called each time the children or their count are needed; CollectionTreeNode casts each
        /// item to AppObject.
        /// </summary>
        public readonly Func<IEnumerable> GetChildren;
        public readonly String Image;
        public readonly Object ContextMenuHolder;
        public readonly String NewObjectCommand;
        public readonly String NewObjectTitle;
        public readonly DatabaseAnalysePhase Phase;
        /// <summary>
        /// When null, CollectionTreeNode skips the loading check. With the default Phase of None
        /// the AND always gives None, so supplying this delegate marks the node as loading.
        /// </summary>
        public readonly Func<DatabaseAnalysePhase> GetLoadedPhases;

        public TreeCollection(String text, String image, Func<IEnumerable> getChildren, 
                              String newObjectCommand = null, String newObjectTitle = null, Object contextMenuHolder = null,
                              DatabaseAnalysePhase phase = DatabaseAnalysePhase.None,
                              Func<DatabaseAnalysePhase> getLoadedPhases = null)
        {
            Text = text;
            GetChildren = getChildren;
            Image = image;
            ContextMenuHolder = contextMenuHolder;
            NewObjectCommand = newObjectCommand;
            NewObjectTitle = newObjectTitle;
            Phase = phase;
            GetLoadedPhases = getLoadedPhases;
        }
    }

}
