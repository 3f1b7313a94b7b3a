using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Widgets.UserWidgets;
using TeldaVan.Core.Widgets.WidgetMiners;

namespace TeldaVan.Core.Widgets.WidgetModels
{
    /// <summary>
    /// Data of one detail panel: made by a widget miner for the selected objects and shown by the
    /// container (details tool, detached window, master-detail view or designer preview) that holds
    /// it.
    /// </summary>
    public abstract class WidgetModel : ViewModelBase, IDisposable
    {
        protected WidgetModel(WidgetMinerBase widgetMiner, List<AppObject> objects)
        {
            WidgetMiner = widgetMiner;
            Objects = objects ?? new List<AppObject>();
        }

        public WidgetMinerBase WidgetMiner { get; private set; }

        /// <summary>
        /// The objects the widget was loaded for.
        /// </summary>
        public List<AppObject> Objects { get; private set; }

        /// <summary>
        /// Parameter values of a user widget (null for other widgets); each points back to this
        /// model.
        /// </summary>
        public List<WidgetParameterValue> Parameters { get; set; }

        public IWidgetContainer Container { get; set; }

        /// <summary>
        /// Takes over the data of a newly loaded model of the same kind, so the panel is updated in
        /// place.
        /// </summary>
        public virtual void ReplaceData(WidgetModel model)
        {
            Objects = model.Objects;
            Parameters = model.Parameters;
            if (Parameters != null)
                Parameters.ForEach(x => x.Widget = this);
        }

        /// <summary>
        /// Loads the widget again with the current parameter values and puts the result into the
        /// container. A newer load started meanwhile wins.
        /// </summary>
        public async void Apply()
        {
            var container = Container;
            if (container == null || WidgetMiner == null)
                return;
            var tstamp = DateTime.Now;
            container.LoadingWidgetTimestamp = tstamp;
            var widget = await WidgetMiner.LoadData(Objects, Parameters);
            if (container.LoadingWidgetTimestamp != tstamp)
                return;
            container.LoadingWidgetTimestamp = null;
            if (widget == null)
                return;
            container.Widget = widget;
            Messenger.Default.Send(new WidgetLoaded { Model = widget });
        }

        public virtual void Dispose()
        {
        }
    }
}
