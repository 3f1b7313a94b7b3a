// Stand-in for AvalonEdit's ISegment and DocumentLine: text ranges and one line of a TextDocument (without its line break).
namespace ICSharpCode.AvalonEdit.Document
{
	public interface ISegment
	{
		int Offset { get; }

		int Length { get; }

		int EndOffset { get; }
	}

	/// <summary>
	/// A snapshot of a line, taken when it was asked for; fetch it again after edits.
	/// </summary>
	public sealed class DocumentLine : ISegment
	{
		internal DocumentLine(int lineNumber, int offset, int length)
		{
			LineNumber = lineNumber;
			Offset = offset;
			Length = length;
		}

		public int LineNumber { get; private set; }

		public int Offset { get; private set; }

		public int Length { get; private set; }

		public int EndOffset
		{
			get { return Offset + Length; }
		}
	}

	internal sealed class SimpleSegment : ISegment
	{
		public SimpleSegment(int offset, int length)
		{
			Offset = offset;
			Length = length;
		}

		public int Offset { get; private set; }

		public int Length { get; private set; }

		public int EndOffset
		{
			get { return Offset + Length; }
		}
	}
}
