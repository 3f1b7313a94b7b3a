// Stand-in for WPFExtensions' MessageDispatcher: hands envelopes to the registered handlers for their target type.
using System;
using System.Collections.Generic;

namespace WPFExtensions.Messenging
{
	public class MessageDispatcher : IDisposable
	{
		readonly Dictionary<string, IMessageHandler> _messageHandlers = new Dictionary<string, IMessageHandler>();

		/// <summary>The handlers, keyed by the target type whose envelopes they take.</summary>
		public IDictionary<string, IMessageHandler> MessageHandlers
		{
			get { return _messageHandlers; }
		}

		/// <summary>
		/// Gives the envelope to the enabled handler registered for its target type; an envelope
		/// nobody takes is dropped.
		/// </summary>
		protected virtual void DispatchMessage(IMessageEnvelope envelope)
		{
			IMessageHandler handler;
			if (envelope.TargetType != null && _messageHandlers.TryGetValue(envelope.TargetType, out handler) && handler.IsEnabled)
				handler.Handle(envelope);
		}

		public void Dispose()
		{
			_messageHandlers.Clear();
		}
	}
}
