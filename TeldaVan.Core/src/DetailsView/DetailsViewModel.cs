/*
 * Keeps the Details tool list in step with the global object selection. On each selection change,
 * every selected object adds its widget miners to one DetailWidgetCollection inside a shared shell
 * context, and the grouped result replaces the Widgets list. The open WidgetModel is held in
 * Widget, which disposes and detaches the previous model and makes this instance its container.
 * After a rebuild, the miner with the same identifier as the open widget's is opened again for the
 * new selection; otherwise the open widget is cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.ContentModels;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.WidgetMiners;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core.DetailsView
{
    /// <summary>
    /// The Details tool: lists the widgets offered for the globally selected objects and shows the
    /// one the user opens (WidgetMinerBase.OpenDetail). When the selection changes, the list is
    /// rebuilt and the widget of the same kind, if still offered, is loaded for the new selection.
    /// </summary>
    public class DetailsViewModel : ToolViewModel, IWidgetContainer
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private WidgetModel _widget;

        public DetailsViewModel()
        {
            Widgets = new ObservableCollection<WidgetMinerBase>();
            // Every selection change rebuilds the list through ReloadWidgets.
            GlobalAppObjectSelection.SelectionChanged += ReloadWidgets;
        }

        public override string HeaderText
        {
            get { return "Details"; }
        }

        public override string Image
        {
            get { return "/Images/infosmall.png"; }
        }

        /// <summary>
        /// Miners offered for the current selection, with group title entries.
        /// </summary>
        public ObservableCollection<WidgetMinerBase> Widgets { get; private set; }

        public DateTime? LoadingWidgetTimestamp { get; set; }

        public WidgetModel Widget
        {
            get { return _widget; }
            set
            {
                // Assigning the current widget again returns early, so it is not disposed.
                if (_widget == value)
                    return;
                if (_widget != null)
                {
                    // The old model is disposed before it loses its container. The wait message is
                    // cleared on every real change, including setting null.
                    _widget.Dispose();
                    _widget.Container = null;
                }
                _widget = value;
                if (_widget != null)
                    _widget.Container = this;
                ClearWaitMessage();
                NotifyChanged("Widget");
            }
        }

        private void ReloadWidgets()
        {
            var objects = GlobalAppObjectSelection.Items;
            var collection = new DetailWidgetCollection();
            var errors = new StringBuilder();
            if (objects.Any())
            {
                using (var context = TeldaVan.Core.Utility.TeldaVanScripting.CreateShellContext())
                {
                    foreach (var obj in objects)
                    {
                        try
                        {
                            // The last argument is true for every object when several are
                            // selected. For example, with two objects both calls pass true, and
                            // repeated miners are joined or dropped by the shared collection.
                            obj.GetDetails(collection, context, errors, objects.Count > 1);
                        }
                        catch (Exception ex)
                        {
                            // A failing object only adds its message, so the other objects still
                            // contribute; all messages are logged once below.
                            errors.AppendLine(ex.Message);
                        }
                    }
                }
            }
            if (errors.Length > 0)
                _log.Error("DBSH-00197 Error getting details: " + errors);

            // Identifier of the open widget's miner, null when nothing is open; read before the
            // list is rebuilt.
            string current = _widget != null && _widget.WidgetMiner != null ? _widget.WidgetMiner.Identifier : null;
            Widgets.Clear();
            foreach (var miner in collection.GetGroupedList())
                Widgets.Add(miner);

            // Only collection.Miners is searched, so group title entries are never matched.
            // Without a match, setting Widget to null disposes the old model.
            var same = collection.Miners.FirstOrDefault(x => x.Identifier == current);
            if (same != null)
                same.OpenDetail();
            else
                Widget = null;
        }
    }
}
