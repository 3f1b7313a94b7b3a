/*
 * Contract for a marked editor text range given by start and end offsets and length, with optional
 * colors, a marker style and color, tag, tooltip, and a Deleted event raised on removal.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TeldaVan.Core.Editors
{
	public interface ITextMarker
	{
		int StartOffset { get; }

		int EndOffset { get; }

		int Length { get; }

		void Delete();

		bool IsDeleted { get; }

		event EventHandler Deleted;

		Color? BackgroundColor { get; set; }

		Color? ForegroundColor { get; set; }

		TextMarkerType MarkerType { get; set; }

		Color MarkerColor { get; set; }

		object Tag { get; set; }

		object ToolTip { get; set; }
	}
}
