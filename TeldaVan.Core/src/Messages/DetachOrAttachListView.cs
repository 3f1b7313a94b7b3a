using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.Messages
{
    /// <summary>
    /// Detach or attach app object list view from its presenter (widget / map / etc)
    /// </summary>
    public class DetachOrAttachListView
    {
        /// <summary>
        /// The presenter (widget, map, etc.) whose list view moves; typed object so any presenter
        /// fits.
        /// </summary>
        public object Model;

        public bool IsDetached;

        /// <summary>
        /// Objects to keep selected once the view has been attached or detached.
        /// </summary>
        public List<AppObject> Selected = new List<AppObject>();


    }
}
