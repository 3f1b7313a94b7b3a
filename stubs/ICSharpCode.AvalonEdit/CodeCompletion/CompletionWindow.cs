// Stand-in for AvalonEdit's code completion: ICompletionData, the CompletionList and the CompletionWindow that follows the caret in a TextArea.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion
{
	public interface ICompletionData
	{
		ImageSource Image { get; }

		/// <summary>
		/// The text matched against what the user types.
		/// </summary>
		string Text { get; }

		object Content { get; }

		object Description { get; }

		double Priority { get; }

		/// <summary>
		/// Puts the item into the document in place of completionSegment.
		/// </summary>
		void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
	}

	/// <summary>
	/// The list of a completion window; each row shows the item's Image and Content.
	/// </summary>
	public class CompletionList : ListBox
	{
		public CompletionList()
		{
			ItemsSource = CompletionData;
			MaxHeight = 300;
			var row = new FrameworkElementFactory(typeof(StackPanel));
			row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			var image = new FrameworkElementFactory(typeof(Image));
			image.SetValue(Image.WidthProperty, 16.0);
			image.SetValue(Image.MarginProperty, new Thickness(0, 0, 4, 0));
			image.SetBinding(Image.SourceProperty, new Binding("Image"));
			row.AppendChild(image);
			var content = new FrameworkElementFactory(typeof(ContentPresenter));
			content.SetBinding(ContentPresenter.ContentProperty, new Binding("Content"));
			row.AppendChild(content);
			ItemTemplate = new DataTemplate { VisualTree = row };
			MouseDoubleClick += (s, e) => RequestInsertion(e);
		}

		public IList<ICompletionData> CompletionData { get; } = new ObservableCollection<ICompletionData>();

		public event EventHandler InsertionRequested;

		public void RequestInsertion(EventArgs e)
		{
			var handler = InsertionRequested;
			if (handler != null)
				handler(this, e);
		}

		/// <summary>
		/// Selects the item whose Text starts with text (ignoring case), preferring a higher Priority and then
		/// a case-exact start; with no match nothing is selected, and an empty text selects the first item.
		/// </summary>
		public void SelectItem(string text)
		{
			ICompletionData best = null;
			if (string.IsNullOrEmpty(text))
			{
				best = CompletionData.Count > 0 ? CompletionData[0] : null;
			}
			else
			{
				foreach (var item in CompletionData)
				{
					if (item.Text == null || !item.Text.StartsWith(text, StringComparison.OrdinalIgnoreCase))
						continue;
					if (best == null || item.Priority > best.Priority
						|| item.Priority == best.Priority && item.Text.StartsWith(text, StringComparison.Ordinal) && !best.Text.StartsWith(text, StringComparison.Ordinal))
						best = item;
				}
			}
			SelectedItem = best;
			if (best != null)
				ScrollIntoView(best);
		}

		internal void MoveSelection(int delta)
		{
			if (Items.Count == 0)
				return;
			SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + delta));
			ScrollIntoView(SelectedItem);
		}
	}

	/// <summary>
	/// A borderless window under the caret. It covers the document range StartOffset..EndOffset, which
	/// grows as the user types, selects the item matching the typed text, commits on Enter, Tab or double
	/// click, and closes on Escape, when the caret leaves the range or when the editor loses focus.
	/// </summary>
	public class CompletionWindow : Window
	{
		readonly TextArea _textArea;
		bool _closing;

		public CompletionWindow(TextArea textArea)
		{
			_textArea = textArea;
			StartOffset = EndOffset = textArea.Caret.Offset;
			CompletionList = new CompletionList();
			Content = CompletionList;
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.CanResizeWithGrip;
			SizeToContent = SizeToContent.Height;
			ShowInTaskbar = false;
			ShowActivated = false;
			WindowStartupLocation = WindowStartupLocation.Manual;
			Owner = GetWindow(textArea);
			CompletionList.InsertionRequested += CompletionList_InsertionRequested;
			textArea.PreviewKeyDown += TextArea_PreviewKeyDown;
			textArea.LostKeyboardFocus += TextArea_LostKeyboardFocus;
			textArea.Caret.PositionChanged += Caret_PositionChanged;
			textArea.Document.Changed += Document_Changed;
		}

		public CompletionList CompletionList { get; private set; }

		public int StartOffset { get; set; }

		public int EndOffset { get; set; }

		void CompletionList_InsertionRequested(object sender, EventArgs e)
		{
			var item = CompletionList.SelectedItem as ICompletionData;
			var segment = new SimpleSegment(StartOffset, Math.Max(0, EndOffset - StartOffset));
			Close();
			if (item != null)
				item.Complete(_textArea, segment, e);
		}

		void TextArea_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Down:
					CompletionList.MoveSelection(1);
					break;
				case Key.Up:
					CompletionList.MoveSelection(-1);
					break;
				case Key.PageDown:
					CompletionList.MoveSelection(10);
					break;
				case Key.PageUp:
					CompletionList.MoveSelection(-10);
					break;
				case Key.Enter:
				case Key.Tab:
					if (CompletionList.SelectedItem == null)
					{
						// Nothing to commit: the key goes on to the editor.
						Close();
						return;
					}
					CompletionList.RequestInsertion(e);
					break;
				case Key.Escape:
					Close();
					break;
				default:
					return;
			}
			e.Handled = true;
		}

		void TextArea_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var target = e.NewFocus as DependencyObject;
			if (target == null || GetWindow(target) != this)
				Close();
		}

		void Document_Changed(object sender, DocumentChangeEventArgs e)
		{
			int delta = e.InsertionLength - e.RemovalLength;
			if (e.Offset < StartOffset)
			{
				StartOffset += delta;
				EndOffset += delta;
			}
			else if (e.Offset <= EndOffset)
			{
				EndOffset = Math.Max(e.Offset + e.InsertionLength, EndOffset + delta);
			}
		}

		void Caret_PositionChanged(object sender, EventArgs e)
		{
			int caret = _textArea.Caret.Offset;
			if (caret < StartOffset || caret > EndOffset || caret > _textArea.Document.TextLength)
				Close();
			else
				CompletionList.SelectItem(_textArea.Document.GetText(StartOffset, caret - StartOffset));
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			var source = PresentationSource.FromVisual(_textArea);
			if (source == null)
				return;
			var rect = _textArea.GetRectFromCharacterIndex(Math.Min(StartOffset, _textArea.Text.Length));
			if (rect.IsEmpty)
				return;
			var point = source.CompositionTarget.TransformFromDevice.Transform(_textArea.PointToScreen(rect.BottomLeft));
			Left = point.X;
			Top = point.Y;
		}

		protected override void OnDeactivated(EventArgs e)
		{
			base.OnDeactivated(e);
			if (!_closing)
				Close();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
			_closing = !e.Cancel;
		}

		protected override void OnClosed(EventArgs e)
		{
			_textArea.PreviewKeyDown -= TextArea_PreviewKeyDown;
			_textArea.LostKeyboardFocus -= TextArea_LostKeyboardFocus;
			_textArea.Caret.PositionChanged -= Caret_PositionChanged;
			_textArea.Document.Changed -= Document_Changed;
			base.OnClosed(e);
		}
	}
}
