// Stand-in for AvalonEdit's folding: NewFolding, the FoldingManager of a TextArea and the XmlFoldingStrategy that finds multi-line XML elements and comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Folding
{
	/// <summary>
	/// A foldable range of the document and the title shown when it is folded.
	/// </summary>
	public class NewFolding
	{
		public NewFolding(int startOffset, int endOffset, string name)
		{
			StartOffset = startOffset;
			EndOffset = endOffset;
			Name = name;
		}

		public int StartOffset { get; private set; }

		public int EndOffset { get; private set; }

		public string Name { get; private set; }
	}

	/// <summary>
	/// Holds the foldings of one text area.
	/// </summary>
	public class FoldingManager
	{
		List<NewFolding> _foldings = new List<NewFolding>();

		FoldingManager(TextArea textArea)
		{
			TextArea = textArea;
		}

		public static FoldingManager Install(TextArea textArea)
		{
			if (textArea == null)
				throw new ArgumentNullException("textArea");
			return new FoldingManager(textArea);
		}

		public TextArea TextArea { get; private set; }

		/// <summary>
		/// Replaces the foldings by newFoldings; when firstErrorOffset is not negative, the old foldings that
		/// start after it (where the new parse could not reach) are kept.
		/// </summary>
		public void UpdateFoldings(IEnumerable<NewFolding> newFoldings, int firstErrorOffset)
		{
			var list = newFoldings.ToList();
			if (firstErrorOffset >= 0)
			{
				int length = TextArea.Document == null ? 0 : TextArea.Document.TextLength;
				list.AddRange(_foldings.Where(f => f.StartOffset > firstErrorOffset && f.EndOffset <= length
					&& !list.Any(n => n.StartOffset == f.StartOffset && n.EndOffset == f.EndOffset)));
			}
			list.Sort((a, b) => a.StartOffset != b.StartOffset ? a.StartOffset.CompareTo(b.StartOffset) : b.EndOffset.CompareTo(a.EndOffset));
			_foldings = list;
		}
	}

	/// <summary>
	/// Folds every XML element and comment that spans more than one line.
	/// </summary>
	public class XmlFoldingStrategy
	{
		public void UpdateFoldings(FoldingManager manager, TextDocument document)
		{
			int firstErrorOffset;
			var foldings = CreateNewFoldings(document, out firstErrorOffset);
			manager.UpdateFoldings(foldings, firstErrorOffset);
		}

		IEnumerable<NewFolding> CreateNewFoldings(TextDocument document, out int firstErrorOffset)
		{
			var result = new List<NewFolding>();
			var open = new Stack<Tuple<int, string>>();
			string text = document.Text;
			firstErrorOffset = -1;
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, ConformanceLevel = ConformanceLevel.Fragment };
			try
			{
				using (var reader = XmlReader.Create(new StringReader(text), settings))
				{
					var info = (IXmlLineInfo)reader;
					while (reader.Read())
					{
						// Positions point at the name, just after "<" or "</", or after "<!--".
						int at = document.GetOffset(info.LineNumber, info.LinePosition);
						switch (reader.NodeType)
						{
							case XmlNodeType.Element:
								if (reader.IsEmptyElement)
									AddIfMultiLine(document, result, at - 1, text.IndexOf("/>", at, StringComparison.Ordinal) + 2, "<" + reader.Name + "/>");
								else
									open.Push(Tuple.Create(at - 1, "<" + reader.Name + ">"));
								break;
							case XmlNodeType.EndElement:
								var start = open.Pop();
								AddIfMultiLine(document, result, start.Item1, text.IndexOf('>', at) + 1, start.Item2);
								break;
							case XmlNodeType.Comment:
								AddIfMultiLine(document, result, at - 4, text.IndexOf("-->", at, StringComparison.Ordinal) + 3, "<!--...-->");
								break;
						}
					}
				}
			}
			catch (XmlException ex)
			{
				firstErrorOffset = ex.LineNumber >= 1 && ex.LineNumber <= document.LineCount ? document.GetOffset(ex.LineNumber, ex.LinePosition) : 0;
			}
			return result;
		}

		static void AddIfMultiLine(TextDocument document, List<NewFolding> result, int start, int end, string name)
		{
			if (start >= 0 && end > start && end <= document.TextLength
				&& document.GetLineByOffset(start).LineNumber != document.GetLineByOffset(end).LineNumber)
				result.Add(new NewFolding(start, end, name));
		}
	}
}
