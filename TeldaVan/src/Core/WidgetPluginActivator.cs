/*
 * Creates a WidgetDispatcher on activation and disposes it on stop. The dispatcher routes each
 * envelope by target type: "DbgFramework" messages go to the default MvvmLight messenger, and
 * "RelatedDataSolutionsWorkspace" envelopes go to every enabled registered handler. Anything else,
 * and any workspace envelope that no enabled handler received, falls back to the base dispatcher.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using WPFExtensions.Messenging;
using TeldaVan.Core.PluginControl;
using TeldaVan.Core.Widgets;
using TeldaVan.Core.Widgets.WidgetModels;

namespace TeldaVan.Core
{
    public class WidgetPluginActivator: IActivator
    {
        #region IActivator Members

        public void ActivateAndStart()
        {
            Dispatcher = new WidgetDispatcher();            
        }

        public void StopAndDeactivate()
        {
            // ActivateAndStart must run first, because Dispatcher is null before activation and
            // again after this method.
            Dispatcher.Dispose();
            GC.SuppressFinalize(Dispatcher);
            Dispatcher = null;
        }

        #endregion

        public WidgetDispatcher Dispatcher { get; private set; }
    }

    public class WidgetDispatcher : WPFExtensions.Messenging.MessageDispatcher {

        protected override void DispatchMessage(IMessageEnvelope envelope)
        {
            // Counts how many receivers got the envelope, so that zero means the base dispatcher
            // still has to handle it.
            int refCount = 0;
            if (envelope.TargetType == "DbgFramework")
            {
                Messenger.Default.Send(envelope.Message);
                refCount++;
            }
            else if(envelope.TargetType == "RelatedDataSolutionsWorkspace"){
                foreach (IMessageHandler h in MessageHandlers.Values)
                {
                    if (h.IsEnabled)
                    {
                        h.Handle(envelope);
                        refCount++;
                    }
                }
            }
            // For example, a workspace envelope with two disabled handlers leaves refCount at 0
            // and reaches the base dispatcher.
            if (refCount == 0)
                base.DispatchMessage(envelope);
        }
    }
}
