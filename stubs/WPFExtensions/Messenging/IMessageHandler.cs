// Stand-in for WPFExtensions' IMessageHandler: a receiver of dispatched envelopes.
namespace WPFExtensions.Messenging
{
	public interface IMessageHandler
	{
		bool IsEnabled { get; }

		void Handle(IMessageEnvelope envelope);
	}
}
