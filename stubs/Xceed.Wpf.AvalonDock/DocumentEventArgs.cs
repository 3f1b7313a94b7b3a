// Stand-in for AvalonDock's DocumentClosingEventArgs and DocumentClosedEventArgs.
using System;
using System.ComponentModel;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
	public class DocumentClosingEventArgs : CancelEventArgs
	{
		public DocumentClosingEventArgs(LayoutDocument document)
		{
			Document = document;
		}

		public LayoutDocument Document { get; private set; }
	}

	public class DocumentClosedEventArgs : EventArgs
	{
		public DocumentClosedEventArgs(LayoutDocument document)
		{
			Document = document;
		}

		public LayoutDocument Document { get; private set; }
	}
}
