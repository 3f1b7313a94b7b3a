// Stand-in for AvalonDock's DockingManager: tools (AnchorablesSource) as tabs on the left, documents (DocumentsSource) as closable tabs beside them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Themes;

namespace Xceed.Wpf.AvalonDock
{
	/// <summary>
	/// Unlike the library's DockingManager, this control has no layout model, floating windows,
	/// auto-hide or drag docking: all tools share one tab strip on the left and all documents share
	/// one tab strip beside it.
	/// </summary>
	public class DockingManager : Control
	{
		public static readonly DependencyProperty DocumentsSourceProperty = DependencyProperty.Register("DocumentsSource", typeof(IEnumerable), typeof(DockingManager),
			new FrameworkPropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged(e)));

		public static readonly DependencyProperty AnchorablesSourceProperty = DependencyProperty.Register("AnchorablesSource", typeof(IEnumerable), typeof(DockingManager),
			new FrameworkPropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged(e)));

		public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register("ActiveContent", typeof(object), typeof(DockingManager),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DockingManager)d).SelectActive()));

		public static readonly DependencyProperty DocumentHeaderTemplateProperty = DependencyProperty.Register("DocumentHeaderTemplate", typeof(DataTemplate), typeof(DockingManager));

		public static readonly DependencyProperty AnchorableHeaderTemplateProperty = DependencyProperty.Register("AnchorableHeaderTemplate", typeof(DataTemplate), typeof(DockingManager));

		/// <summary>
		/// Theme is only stored here and never applied, while the library's DockingManager loads
		/// the theme's resources to restyle its panes and tabs.
		/// </summary>
		public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register("Theme", typeof(Theme), typeof(DockingManager));

		readonly Grid _root = new Grid();
		readonly TabControl _anchorables = new TabControl();
		readonly TabControl _documents = new TabControl();
		readonly ObservableCollection<LayoutContent> _anchorableItems = new ObservableCollection<LayoutContent>();
		readonly ObservableCollection<LayoutContent> _documentItems = new ObservableCollection<LayoutContent>();

		public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
		public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

		public DockingManager()
		{
			_root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			_root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			_root.ColumnDefinitions.Add(new ColumnDefinition());
			_anchorables.Width = 250;
			_anchorables.Visibility = Visibility.Collapsed;
			GridSplitter splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
			Grid.SetColumn(splitter, 1);
			Grid.SetColumn(_documents, 2);
			_root.Children.Add(_anchorables);
			_root.Children.Add(splitter);
			_root.Children.Add(_documents);
			SetUpPane(_anchorables, _anchorableItems, AnchorableHeaderTemplateProperty, false);
			// Tool tabs get no close or hide button here, unlike the library's anchorable panes,
			// which let the user hide a tool.
			SetUpPane(_documents, _documentItems, DocumentHeaderTemplateProperty, true);
			AddVisualChild(_root);
		}

		public IEnumerable DocumentsSource
		{
			get { return (IEnumerable)GetValue(DocumentsSourceProperty); }
			set { SetValue(DocumentsSourceProperty, value); }
		}

		public IEnumerable AnchorablesSource
		{
			get { return (IEnumerable)GetValue(AnchorablesSourceProperty); }
			set { SetValue(AnchorablesSourceProperty, value); }
		}

		/// <summary>The model of the document or tool the user works in.</summary>
		public object ActiveContent
		{
			get { return GetValue(ActiveContentProperty); }
			set { SetValue(ActiveContentProperty, value); }
		}

		/// <summary>Tab header of a document; its data context is the LayoutDocument (the model is its Content).</summary>
		public DataTemplate DocumentHeaderTemplate
		{
			get { return (DataTemplate)GetValue(DocumentHeaderTemplateProperty); }
			set { SetValue(DocumentHeaderTemplateProperty, value); }
		}

		/// <summary>Tab header of a tool; its data context is the LayoutAnchorable (the model is its Content).</summary>
		public DataTemplate AnchorableHeaderTemplate
		{
			get { return (DataTemplate)GetValue(AnchorableHeaderTemplateProperty); }
			set { SetValue(AnchorableHeaderTemplateProperty, value); }
		}

		public Theme Theme
		{
			get { return (Theme)GetValue(ThemeProperty); }
			set { SetValue(ThemeProperty, value); }
		}

		protected override int VisualChildrenCount
		{
			get { return 1; }
		}

		protected override Visual GetVisualChild(int index)
		{
			return _root;
		}

		void SetUpPane(TabControl pane, ObservableCollection<LayoutContent> items, DependencyProperty headerTemplate, bool closable)
		{
			pane.ItemsSource = items;

			FrameworkElementFactory header = new FrameworkElementFactory(typeof(StackPanel));
			header.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			FrameworkElementFactory title = new FrameworkElementFactory(typeof(ContentPresenter));
			title.SetBinding(ContentPresenter.ContentProperty, new Binding());
			title.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding(headerTemplate.Name) { Source = this, TargetNullValue = DefaultHeader() });
			header.AppendChild(title);
			if (closable)
			{
				FrameworkElementFactory close = new FrameworkElementFactory(typeof(Button));
				close.SetValue(ContentControl.ContentProperty, "\u00D7");
				close.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
				close.SetValue(Control.PaddingProperty, new Thickness(3, 0, 3, 0));
				close.SetValue(Control.BackgroundProperty, Brushes.Transparent);
				close.SetValue(Control.BorderThicknessProperty, new Thickness(0));
				close.SetValue(UIElement.FocusableProperty, false);
				close.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => Close((LayoutDocument)((FrameworkElement)s).DataContext)));
				header.AppendChild(close);
			}
			pane.ItemTemplate = new DataTemplate { VisualTree = header };

			// The model is shown by its implicit DataTemplate, in a view of its own that lives as long as its tab.
			FrameworkElementFactory view = new FrameworkElementFactory(typeof(ContentPresenter));
			view.SetBinding(ContentPresenter.ContentProperty, new Binding("View"));
			pane.ContentTemplate = new DataTemplate { VisualTree = view };

			pane.SelectionChanged += (s, e) =>
			{
				if (e.OriginalSource == pane)
					Activate(pane);
			};
			pane.PreviewGotKeyboardFocus += (s, e) => Activate(pane);
		}

		static DataTemplate DefaultHeader()
		{
			FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
			text.SetBinding(TextBlock.TextProperty, new Binding("Content"));
			return new DataTemplate { VisualTree = text };
		}

		void Activate(TabControl pane)
		{
			LayoutContent selected = pane.SelectedItem as LayoutContent;
			if (selected != null)
				ActiveContent = selected.Content;
			else if (IndexOf(_documentItems, ActiveContent, 0) < 0 && IndexOf(_anchorableItems, ActiveContent, 0) < 0)
				ActiveContent = null;
		}

		/// <summary>
		/// Asks DocumentClosing; unless cancelled, the model leaves DocumentsSource (when that is
		/// a changeable list) and DocumentClosed follows.
		/// </summary>
		void Close(LayoutDocument document)
		{
			// No CanClose check is made here, so every document can be closed, while the library
			// keeps a document whose CanClose is false from being closed.
			DocumentClosingEventArgs closing = new DocumentClosingEventArgs(document);
			if (DocumentClosing != null)
				DocumentClosing(this, closing);
			if (closing.Cancel)
				return;
			IList list = DocumentsSource as IList;
			if (list != null && !list.IsReadOnly && !list.IsFixedSize && list.Contains(document.Content))
				list.Remove(document.Content);
			_documentItems.Remove(document);
			if (DocumentClosed != null)
				DocumentClosed(this, new DocumentClosedEventArgs(document));
		}

		void OnSourceChanged(DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is INotifyCollectionChanged)
				((INotifyCollectionChanged)e.OldValue).CollectionChanged -= SourceCollectionChanged;
			if (e.NewValue is INotifyCollectionChanged)
				((INotifyCollectionChanged)e.NewValue).CollectionChanged += SourceCollectionChanged;
			SyncAll();
		}

		void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			SyncAll();
		}

		void SyncAll()
		{
			Sync(_documentItems, DocumentsSource, () => new LayoutDocument());
			Sync(_anchorableItems, AnchorablesSource, () => new LayoutAnchorable());
			_anchorables.Visibility = _anchorableItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			SelectActive();
		}

		/// <summary>
		/// Keeps one layout element per source item, in source order, reusing the elements of
		/// items that stay.
		/// </summary>
		static void Sync(ObservableCollection<LayoutContent> items, IEnumerable source, Func<LayoutContent> create)
		{
			List<object> models = new List<object>();
			if (source != null)
			{
				foreach (object model in source)
					models.Add(model);
			}
			for (int i = items.Count - 1; i >= 0; i--)
			{
				if (!models.Contains(items[i].Content))
					items.RemoveAt(i);
			}
			for (int i = 0; i < models.Count; i++)
			{
				if (i < items.Count && items[i].Content == models[i])
					continue;
				int old = IndexOf(items, models[i], i);
				if (old >= 0)
				{
					items.Move(old, i);
				}
				else
				{
					LayoutContent item = create();
					item.Content = models[i];
					items.Insert(i, item);
				}
			}
		}

		static int IndexOf(ObservableCollection<LayoutContent> items, object model, int start)
		{
			for (int i = start; i < items.Count; i++)
			{
				if (items[i].Content == model)
					return i;
			}
			return -1;
		}

		void SelectActive()
		{
			object active = ActiveContent;
			if (active == null)
				return;
			int index = IndexOf(_documentItems, active, 0);
			if (index >= 0)
			{
				_documents.SelectedIndex = index;
				return;
			}
			index = IndexOf(_anchorableItems, active, 0);
			if (index >= 0)
				_anchorables.SelectedIndex = index;
		}
	}
}
