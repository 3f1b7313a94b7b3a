// Stand-in for FastWpfGrid's interfaces: the model a grid shows, the grid as the model sees it, and cells made of blocks, editable or not.
using System.Collections.Generic;
using System.Windows.Media;

namespace FastWpfGrid
{
	public interface IFastGridModel
	{
		int ColumnCount { get; }

		int RowCount { get; }

		IFastGridCell GetCell(IFastGridView view, int row, int column);

		IFastGridCell GetRowHeader(IFastGridView view, int row);

		IFastGridCell GetColumnHeader(IFastGridView view, int column);

		/// <summary>
		/// A grid starts or stops showing the model; the model tells its attached grids about changes.
		/// </summary>
		void AttachView(IFastGridView view);

		void DetachView(IFastGridView view);

		/// <summary>
		/// A click on a block that has a CommandParameter, or a command the grid does not handle itself.
		/// </summary>
		void HandleCommand(IFastGridView view, FastGridCellAddress address, object commandParameter, ref bool handled);
	}

	public interface IFastGridView
	{
		/// <summary>
		/// Rows grow to show multi-line text.
		/// </summary>
		bool FlexibleRows { get; }

		void HandleCommand(FastGridCellAddress address, object command);

		/// <summary>
		/// The model's rows or columns changed as a whole.
		/// </summary>
		void NotifyRefresh();

		/// <summary>
		/// The model got rows at its end.
		/// </summary>
		void NotifyAddedRows();

		/// <summary>
		/// The model's columns were reordered, hidden or shown.
		/// </summary>
		void NotifyColumnArrangeChanged();

		void InvalidateModelRow(int row);

		HashSet<FastGridCellAddress> GetSelectedModelCells();
	}

	public interface IFastGridCell
	{
		Color? BackgroundColor { get; }

		int BlockCount { get; }

		/// <summary>
		/// How many of the last blocks are drawn at the cell's right edge.
		/// </summary>
		int RightAlignBlockCount { get; }

		IFastGridCellBlock GetBlock(int blockIndex);

		CellDecoration Decoration { get; }

		Color? DecorationColor { get; }

		string ToolTipText { get; }

		TooltipVisibilityMode ToolTipVisibility { get; }
	}

	/// <summary>
	/// A cell the grid can edit in place: GetEditText gives the text to edit, or null when the cell can't be edited.
	/// </summary>
	public interface IFastGridEditableCell
	{
		string GetEditText();

		void SetEditText(string value);
	}

	public interface IFastGridCellBlock
	{
		FastGridBlockType BlockType { get; }

		string TextData { get; }

		bool IsItalic { get; }

		Color? FontColor { get; }

		/// <summary>
		/// Path of an image in the application's resources, e.g. "/Images/x.png".
		/// </summary>
		string ImageSource { get; }

		int ImageWidth { get; }

		int ImageHeight { get; }

		MouseHoverBehaviours MouseHoverBehaviour { get; }

		object CommandParameter { get; }
	}
}
