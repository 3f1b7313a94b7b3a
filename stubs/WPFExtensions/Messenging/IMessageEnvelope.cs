// Stand-in for WPFExtensions' IMessageEnvelope: a message with the name of the target it is meant for.
namespace WPFExtensions.Messenging
{
	public interface IMessageEnvelope
	{
		string TargetType { get; }

		object Message { get; }
	}
}
