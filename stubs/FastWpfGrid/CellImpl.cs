// Stand-in for FastWpfGrid's FastGridCellImpl and FastGridBlockImpl: a plain cell holding a list of blocks.
using System.Collections.Generic;
using System.Windows.Media;

namespace FastWpfGrid
{
	public class FastGridBlockImpl : IFastGridCellBlock
	{
		public FastGridBlockType BlockType { get; set; }

		public string TextData { get; set; }

		public bool IsItalic { get; set; }

		public Color? FontColor { get; set; }

		public string ImageSource { get; set; }

		public int ImageWidth { get; set; }

		public int ImageHeight { get; set; }

		public MouseHoverBehaviours MouseHoverBehaviour { get; set; }

		public object CommandParameter { get; set; }
	}

	public class FastGridCellImpl : IFastGridCell
	{
		public FastGridCellImpl()
		{
			Blocks = new List<IFastGridCellBlock>();
		}

		public List<IFastGridCellBlock> Blocks { get; private set; }

		public Color? BackgroundColor { get; set; }

		public int RightAlignBlockCount { get; set; }

		public CellDecoration Decoration { get; set; }

		public Color? DecorationColor { get; set; }

		public string ToolTipText { get; set; }

		public TooltipVisibilityMode ToolTipVisibility { get; set; }

		public int BlockCount
		{
			get { return Blocks.Count; }
		}

		public IFastGridCellBlock GetBlock(int blockIndex)
		{
			return Blocks[blockIndex];
		}

		public FastGridBlockImpl AddTextBlock(string text)
		{
			var block = new FastGridBlockImpl { BlockType = FastGridBlockType.Text, TextData = text };
			Blocks.Add(block);
			return block;
		}
	}
}
