/*
 * Creates markers from offset and length, lists them, removes one or all matching.
 */
using System;
using System.Collections.Generic;

namespace TeldaVan.Core.Editors
{
	public interface ITextMarkerService
	{
		ITextMarker Create(int startOffset, int length);

		IEnumerable<ITextMarker> TextMarkers { get; }

		void Remove(ITextMarker marker);

		void RemoveAll(Predicate<ITextMarker> predicate);
	}
}
