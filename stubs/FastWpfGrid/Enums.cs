// Stand-in for FastWpfGrid's enums: block kinds, cell decorations, hover behaviours and tooltip modes.
namespace FastWpfGrid
{
	public enum FastGridBlockType
	{
		Text,
		Image
	}

	public enum CellDecoration
	{
		None,
		StrikeOutHorizontal
	}

	public enum MouseHoverBehaviours
	{
		ShowAlways,
		HideWhenMouseOut
	}

	public enum TooltipVisibilityMode
	{
		/// <summary>
		/// The tooltip shows only when the cell's text does not fit its column.
		/// </summary>
		OnlyWhenTrimmed,
		Always
	}
}
