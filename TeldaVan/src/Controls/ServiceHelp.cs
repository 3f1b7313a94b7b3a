/*
 * A set of WPF user controls that each load their layout from a component resource once, then
 * store named elements and hook event handlers through numbered Connect calls. Some are display
 * pieces whose properties are either dependency properties, so they can be bound, or plain
 * properties that forward to inner text and image elements. The two search controls live inside
 * popups built by their static ShowPopup methods. They close on Escape or on messages from the
 * shared MVVM Light messenger, and keep the model's loading flag set until the dispatcher is idle.
 * The connection tree control uses the same messenger to pause selection reporting during a search
 * and to report its selected nodes on request.
 */
namespace TeldaVan.Controls
{
    using TeldaVan.Core;
    using TeldaVan.Core.ProjectItems;
    using TeldaVan.Core.Utility;
    using GalaSoft.MvvmLight.Messaging;
    using System;
    using System.Linq;

    /// <summary>
    /// Shows a server and database title laid out by the dependency properties below; whenever
    /// ShowDatabaseFirst changes value, it rewrites both column properties.
    /// </summary>
    public class DatabaseTitleControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;
        public static readonly System.Windows.DependencyProperty DatabaseColumnProperty;
        public static readonly System.Windows.DependencyProperty HideDatabaseIconProperty;
        public static readonly System.Windows.DependencyProperty HideServerProperty;
        public static readonly System.Windows.DependencyProperty ServerColumnProperty;
        public static readonly System.Windows.DependencyProperty ShowDatabaseFirstProperty;
        public static readonly System.Windows.DependencyProperty UseBoldFontsProperty;
        /// <summary>
        /// Set by Connect for connection id 1 to the target cast to this control type; it stays
        /// null until the XAML load has made that call.
        /// </summary>
        internal DatabaseTitleControl thisControl;

        /// <summary>
        /// Registers all six properties. The column defaults, server 0 and database 2, are the same
        /// pair ShowDatabaseFirstChanged writes for false, so a new control already matches the
        /// false default without the callback running. UseBoldFonts starts true and the other flags
        /// start false.
        /// </summary>
        static DatabaseTitleControl()
        {
            HideServerProperty = System.Windows.DependencyProperty.Register("HideServer", typeof(bool), typeof(DatabaseTitleControl), new System.Windows.PropertyMetadata(false));
            HideDatabaseIconProperty = System.Windows.DependencyProperty.Register("HideDatabaseIcon", typeof(bool), typeof(DatabaseTitleControl), new System.Windows.PropertyMetadata(false));
            UseBoldFontsProperty = System.Windows.DependencyProperty.Register("UseBoldFonts", typeof(bool), typeof(DatabaseTitleControl), new System.Windows.PropertyMetadata(true, null));
            ServerColumnProperty = System.Windows.DependencyProperty.Register("ServerColumn", typeof(int), typeof(DatabaseTitleControl), new System.Windows.PropertyMetadata(0, null));
            DatabaseColumnProperty = System.Windows.DependencyProperty.Register("DatabaseColumn", typeof(int), typeof(DatabaseTitleControl), new System.Windows.PropertyMetadata(2, null));
            // Only this property has a change callback, so values assigned directly to
            // ServerColumn or DatabaseColumn stay as given until ShowDatabaseFirst next changes
            // value.
            ShowDatabaseFirstProperty = System.Windows.DependencyProperty.Register("ShowDatabaseFirst", typeof(bool), typeof(DatabaseTitleControl), new System.Windows.PropertyMetadata(false, new System.Windows.PropertyChangedCallback(DatabaseTitleControl.ShowDatabaseFirstChanged)));
        }

        public DatabaseTitleControl()
        {
            this.InitializeComponent();
        }

        public bool HideServer
        {
            get { return (bool)GetValue(HideServerProperty); }
            set { SetValue(HideServerProperty, value); }
        }

        public bool HideDatabaseIcon
        {
            get { return (bool)GetValue(HideDatabaseIconProperty); }
            set { SetValue(HideDatabaseIconProperty, value); }
        }

        public bool UseBoldFonts
        {
            get { return (bool)GetValue(UseBoldFontsProperty); }
            set { SetValue(UseBoldFontsProperty, value); }
        }

        public int ServerColumn
        {
            get { return (int)GetValue(ServerColumnProperty); }
            set { SetValue(ServerColumnProperty, value); }
        }

        public int DatabaseColumn
        {
            get { return (int)GetValue(DatabaseColumnProperty); }
            set { SetValue(DatabaseColumnProperty, value); }
        }

        public bool ShowDatabaseFirst
        {
            get { return (bool)GetValue(ShowDatabaseFirstProperty); }
            set { SetValue(ShowDatabaseFirstProperty, value); }
        }

        /// <summary>
        /// Runs when the value of ShowDatabaseFirst changes and swaps the two column indexes so the
        /// database part comes first or last. Example: setting it to true gives DatabaseColumn 0
        /// and ServerColumn 2; setting it back to false gives DatabaseColumn 2 and ServerColumn 0.
        /// </summary>
        private static void ShowDatabaseFirstChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var control = (DatabaseTitleControl)d;
            if (control.ShowDatabaseFirst)
            {
                control.DatabaseColumn = 0;
                control.ServerColumn = 2;
            }
            else
            {
                control.DatabaseColumn = 2;
                control.ServerColumn = 0;
            }
        }

        /// <summary>
        /// Loads the layout only on the first call. The flag is set before LoadComponent, so any
        /// later call, including one made while loading is still under way, does nothing.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/teldavan;component/controls/databasetitlecontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        /// <summary>
        /// Called during the XAML load with a connection id per connected element. Id 1 stores the
        /// element, cast to this control type, in thisControl; any other id marks the content as
        /// loaded.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 1)
            {
                this.thisControl = (DatabaseTitleControl)target;
            }
            else
            {
                this._contentLoaded = true;
            }
        }
    }

    /// <summary>
    /// Has no logic beyond loading its layout, so everything it shows and does comes from its XAML
    /// resource.
    /// </summary>
    public class DocumentAttachDetachButtonControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;

        public DocumentAttachDetachButtonControl()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/teldavan;component/controls/documentattachdetachbuttoncontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // No element is stored by name, so every connection id only marks the content as
            // loaded.
            this._contentLoaded = true;
        }
    }

    /// <summary>
    /// Exposes the source of an inner Image and the text of an inner TextBlock as plain properties.
    /// </summary>
    public class ImageTextContentControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        internal System.Windows.Controls.Image image;
        private bool _contentLoaded;
        internal System.Windows.Controls.TextBlock text;

        public ImageTextContentControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A plain CLR property that reads and writes image.Source directly, so it cannot be a
        /// binding target. It works only after the constructor's InitializeComponent has let
        /// Connect set image; before that, image is null.
        /// </summary>
        public System.Windows.Media.ImageSource Image
        {
            get
            {
                return this.image.Source;
            }
            set
            {
                this.image.Source = value;
            }
        }

        /// <summary>
        /// Forwards to text.Text the same way; the TextBlock holds the only copy of the value.
        /// </summary>
        public string Text
        {
            get
            {
                return this.text.Text;
            }
            set
            {
                this.text.Text = value;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/teldavan;component/controls/imagetextcontentcontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        /// <summary>
        /// Id 1 stores the Image and id 2 the TextBlock that the two properties forward to; any
        /// other id marks the content as loaded.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.image = (System.Windows.Controls.Image)target;
                    return;

                case 2:
                    this.text = (System.Windows.Controls.TextBlock)target;
                    return;
            }
            this._contentLoaded = true;
        }
    }

    /// <summary>
    /// Its header, text and header visibility are dependency properties, so they can be set through
    /// bindings and styles. InfoText and InfoHeader default to null, and IsHeaderVisible defaults
    /// to true.
    /// </summary>
    public class InfoBoxControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;
        public static readonly System.Windows.DependencyProperty InfoHeaderProperty;
        public static readonly System.Windows.DependencyProperty InfoTextProperty;
        public static readonly System.Windows.DependencyProperty IsHeaderVisibleProperty;

        static InfoBoxControl()
        {
            InfoTextProperty = System.Windows.DependencyProperty.Register("InfoText", typeof(string), typeof(InfoBoxControl), new System.Windows.PropertyMetadata(null));
            InfoHeaderProperty = System.Windows.DependencyProperty.Register("InfoHeader", typeof(string), typeof(InfoBoxControl), new System.Windows.PropertyMetadata(null));
            IsHeaderVisibleProperty = System.Windows.DependencyProperty.Register("IsHeaderVisible", typeof(bool), typeof(InfoBoxControl), new System.Windows.PropertyMetadata(true));
        }

        public InfoBoxControl()
        {
            this.InitializeComponent();
        }

        public string InfoText
        {
            get { return (string)GetValue(InfoTextProperty); }
            set { SetValue(InfoTextProperty, value); }
        }

        public string InfoHeader
        {
            get { return (string)GetValue(InfoHeaderProperty); }
            set { SetValue(InfoHeaderProperty, value); }
        }

        public bool IsHeaderVisible
        {
            get { return (bool)GetValue(IsHeaderVisibleProperty); }
            set { SetValue(IsHeaderVisibleProperty, value); }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/teldavan;component/controls/infoboxcontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // No element is stored by name, so every id only marks the content as loaded.
            this._contentLoaded = true;
        }
    }

    /// <summary>
    /// Opens one of four local context menus under its filter button, chosen by the expression type
    /// of the filter model in DataContext.
    /// </summary>
    public class FilterButtonsControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;

        public FilterButtonsControl()
        {
            // The local filter menus are placed in this control's Resources before the XAML is
            // loaded, so btnFilterClick later finds them there by key.
            WpfTools.CreateLocalFilterMenu(this.Resources);
            this.InitializeComponent();
        }

        /// <summary>
        /// DataContext must be a ColumnFilterModel, or the cast throws. The menu is picked by
        /// FilterExpressionType; for example, an Int filter opens the resource keyed localNumber,
        /// and a DateTime filter opens localDate.
        /// </summary>
        private void btnFilterClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var button = (System.Windows.Controls.Button)sender;
            var model = (Core.Filtering.ColumnFilterModel)DataContext;
            System.Windows.Controls.ContextMenu menu = null;
            switch (model.FilterExpressionType)
            {
                case DbShell.Driver.Common.FilterParser.FilterParser.ExpressionType.Int:
                    menu = (System.Windows.Controls.ContextMenu)Resources["localNumber"];
                    break;
                case DbShell.Driver.Common.FilterParser.FilterParser.ExpressionType.DateTime:
                    menu = (System.Windows.Controls.ContextMenu)Resources["localDate"];
                    break;
                case DbShell.Driver.Common.FilterParser.FilterParser.ExpressionType.Text:
                    menu = (System.Windows.Controls.ContextMenu)Resources["localText"];
                    break;
                case DbShell.Driver.Common.FilterParser.FilterParser.ExpressionType.Logical:
                    menu = (System.Windows.Controls.ContextMenu)Resources["localLogical"];
                    break;
            }

            // For an expression type outside the four cases, menu is still null here and the click
            // does nothing.
            if (menu == null)
            {
                return;
            }

            // The placement target is set on every click, so the menu opens beneath whichever
            // button raised the event.
            menu.PlacementTarget = button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/teldavan;component/controls/filterbuttonscontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // Id 1 is the filter button, whose Click is hooked to btnFilterClick; every other id
            // marks the content as loaded.
            if (connectionId == 1)
            {
                ((System.Windows.Controls.Button)target).Click += this.btnFilterClick;
            }
            else
            {
                this._contentLoaded = true;
            }
        }
    }

    /// <summary>
    /// Has no logic beyond loading its layout.
    /// </summary>
    public class ListControlWarningControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;

        public ListControlWarningControl()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/teldavan;component/controls/listcontrolwarningcontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        /// <summary>
        /// Builds a delegate of the requested type, bound to this instance, for the method named by
        /// handler. Delegate.CreateDelegate throws ArgumentException when no method of that name
        /// fits the delegate type.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            this._contentLoaded = true;
        }
    }

    /// <summary>
    /// Holds a SearchControl that Connect stores in search for id 1; it adds no behaviour of its
    /// own.
    /// </summary>
    public class LocalDbControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;
        internal SearchControl search;

        public LocalDbControl()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/TeldaVan;component/src/controls/localdbcontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 1)
            {
                this.search = (SearchControl)target;
            }
            else
            {
                this._contentLoaded = true;
            }
        }
    }

    /// <summary>
    /// A database search panel shown in a popup. ShowPopup builds it with a new dialog model, and
    /// the popup closes on Escape when the search box is empty, or on a CloseSearchInDatabase
    /// message for the same model.
    /// </summary>
    public class SearchInDbControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private bool _contentLoaded;
        /// <summary>
        /// The popup hosting this control, set by ShowPopup. OnPreviewKeyDown and
        /// HandleCloseSearchInDatabase both close it, so on an instance created some other way
        /// those paths throw while this field is null.
        /// </summary>
        public System.Windows.Controls.Primitives.Popup RelatedPopup;
        internal SearchControl search;
        internal System.Windows.Controls.ScrollViewer scroller;

        public SearchInDbControl()
        {
            this.InitializeComponent();

            // Every instance receives every CloseSearchInDatabase message; the handler decides by
            // model whether to react.
            Messenger.Default.Register<Core.Messages.CloseSearchInDatabase>(this, HandleCloseSearchInDatabase);
        }
        /// <summary>
        /// Preview handling runs while the key tunnels down, before the inner search box sees it.
        /// Escape closes the popup and is marked handled only when the search text is null or
        /// empty; with text present, Escape continues to the inner elements unhandled.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == System.Windows.Input.Key.Escape && string.IsNullOrEmpty(this.search.SearchText))
            {
                this.RelatedPopup.IsOpen = false;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Read-only access to the inner SearchControl, which ShowPopup uses to focus its text box.
        /// </summary>
        public SearchControl Searcher
        {
            get
            {
                return this.search;
            }
        }

        /// <summary>
        /// Builds a new context menu on each right-button release, using the AppObject of the
        /// clicked button's DataContext. That DataContext must be a SearchInDbItem or the cast
        /// throws. MenuBuilder receives the object and then fills the menu's item collection before
        /// the menu opens under the button.
        /// </summary>
        private void btnDetail_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var button = (System.Windows.Controls.Button)sender;
            var item = (Core.DialogModels.SearchInDbItem)(button.DataContext);
            var menu = new System.Windows.Controls.ContextMenu();
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.PlacementTarget = button;

            var manager = new MenuBuilder();
            manager.AddObject(item.AppObject, false);
            manager.GetMenuItems(menu.Items);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Each call creates a new popup, model and control and opens them under the given button;
        /// nothing is reused between openings.
        /// </summary>
        public static void ShowPopup(System.Windows.Controls.Button button, DatabaseProjectItem connection)
        {
            var popup = new System.Windows.Controls.Primitives.Popup();
            var model = new Core.DialogModels.SearchInDbDialogModel(connection);
            var control = new SearchInDbControl();
            control.RelatedPopup = popup;
            // IsLoading is set before the control gets its DataContext, so bindings see the
            // loading state from their first evaluation.
            model.IsLoading = true;
            control.DataContext = model;

            popup.PlacementTarget = button;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            popup.Child = control;
            // With StaysOpen false, the popup closes by itself when the user clicks outside it.
            popup.StaysOpen = false;
            popup.IsOpen = true;

            // Focus and SelectAll come after IsOpen, so the text box is already shown in the open
            // popup when it takes focus.
            control.Searcher.TextBox.Focus();
            control.Searcher.TextBox.SelectAll();

            // Queued at ApplicationIdle priority, so IsLoading turns false only after the
            // dispatcher has processed pending higher-priority work, such as layout and rendering
            // of the new popup.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                model.IsLoading = false;
            }));
        }

        /// <summary>
        /// The comparison is by reference against this control's DataContext, so only the popup
        /// showing that exact model closes; messages meant for other search popups are ignored.
        /// </summary>
        private void HandleCloseSearchInDatabase(Core.Messages.CloseSearchInDatabase obj)
        {
            if (this.DataContext != obj.Model)
            {
                return;
            }
            this.RelatedPopup.IsOpen = false;
        }

        /// <summary>
        /// Connect runs for ids 1 and 2 right after LoadComponent, so search is set before the
        /// constructor returns and before Searcher or OnPreviewKeyDown read it.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/TeldaVan;component/src/controls/searchindbcontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
                // The XAML has no class of its own, so its named parts are connected here.
                ((System.Windows.Markup.IComponentConnector)this).Connect(1, FindName("search"));
                ((System.Windows.Markup.IComponentConnector)this).Connect(2, FindName("scroller"));
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.search = (SearchControl)target;
                    return;

                case 2:
                    this.scroller = (System.Windows.Controls.ScrollViewer)target;
                    return;
            }
            this._contentLoaded = true;
        }

        /// <summary>
        /// Hooks handlers on elements created from a style or template, and may be called once per
        /// such button. Id 3 attaches btnDetail_MouseRightButtonUp to a button; other ids do
        /// nothing here.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 3)
            {
                ((System.Windows.Controls.Button)target).MouseRightButtonUp += this.btnDetail_MouseRightButtonUp;
            }
        }
    }

    /// <summary>
    /// A server search panel shown in a popup, built by its own ShowPopup with a
    /// SearchInServerDialogModel.
    /// </summary>
    public class SearchInServerControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;
        public System.Windows.Controls.Primitives.Popup RelatedPopup;
        internal SearchControl search;
        internal System.Windows.Controls.ScrollViewer scroller;

        public SearchInServerControl()
        {
            this.InitializeComponent();

            Messenger.Default.Register<Core.Messages.CloseSearchInServer>(this, HandleCloseSearchInDatabase);
        }
        public SearchControl Searcher
        {
            get
            {
                return this.search;
            }
        }
        /// <summary>
        /// Same Escape rule as the database search: it closes only when the search text is null or
        /// empty, and otherwise leaves the key unhandled.
        /// </summary>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == System.Windows.Input.Key.Escape && string.IsNullOrEmpty(this.search.SearchText))
            {
                this.RelatedPopup.IsOpen = false;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Closes on any CloseSearchInServer message without checking the model, so one message
        /// closes the popup of every instance registered with the messenger.
        /// </summary>
        private void HandleCloseSearchInDatabase(Core.Messages.CloseSearchInServer obj)
        {
            this.RelatedPopup.IsOpen = false;
        }

        /// <summary>
        /// Accepts any UIElement as placement target. Otherwise it follows the same order as the
        /// database version: loading flag on, DataContext set, popup opened, search box focused,
        /// and the flag cleared once the dispatcher is idle.
        /// </summary>
        public static void ShowPopup(System.Windows.UIElement button, ServerProjectItem server)
        {
            var popup = new System.Windows.Controls.Primitives.Popup();
            var model = new Core.DialogModels.SearchInServerDialogModel(server);
            var control = new SearchInServerControl();
            control.RelatedPopup = popup;
            model.IsLoading = true;
            control.DataContext = model;

            popup.PlacementTarget = button;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            popup.Child = control;
            popup.StaysOpen = false;
            popup.IsOpen = true;

            control.Searcher.TextBox.Focus();
            control.Searcher.TextBox.SelectAll();

            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                model.IsLoading = false;
            }));
        }

        /// <summary>
        /// Connects search and scroller right after the load, so search is set before any key or
        /// focus handling uses it.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/TeldaVan;component/src/controls/searchinservercontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
                ((System.Windows.Markup.IComponentConnector)this).Connect(1, FindName("search"));
                ((System.Windows.Markup.IComponentConnector)this).Connect(2, FindName("scroller"));
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // Id 1 stores the search control and id 2 the scroll viewer; any other id marks the
            // content as loaded.
            switch (connectionId)
            {
                case 1:
                    this.search = (SearchControl)target;
                    return;

                case 2:
                    this.scroller = (System.Windows.Controls.ScrollViewer)target;
                    return;
            }
            this._contentLoaded = true;
        }
    }

    /// <summary>
    /// Has no logic beyond loading its layout.
    /// </summary>
    public class SimpleDatabaseChooseControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;

        public SimpleDatabaseChooseControl()
        {
            this.InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/TeldaVan;component/src/controls/simpledatabasechoosecontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            this._contentLoaded = true;
        }
    }

    /// <summary>
    /// Header and Body forward to the tbxHeader and tbxBody text blocks as plain properties, valid
    /// once the constructor has loaded the layout.
    /// </summary>
    public class ToolTipContentControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;
        internal System.Windows.Controls.TextBlock tbxBody;
        internal System.Windows.Controls.TextBlock tbxHeader;

        public ToolTipContentControl()
        {
            this.InitializeComponent();
        }

        public string Header
        {
            get
            {
                return this.tbxHeader.Text;
            }
            set
            {
                this.tbxHeader.Text = value;
            }
        }

        public string Body
        {
            get
            {
                return this.tbxBody.Text;
            }
            set
            {
                this.tbxBody.Text = value;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/teldavan;component/controls/tooltipcontentcontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // Id 1 stores the header block and id 2 the body block; any other id marks the content
            // as loaded.
            switch (connectionId)
            {
                case 1:
                    this.tbxHeader = (System.Windows.Controls.TextBlock)target;
                    return;

                case 2:
                    this.tbxBody = (System.Windows.Controls.TextBlock)target;
                    return;
            }
            this._contentLoaded = true;
        }
    }
    /// <summary>
    /// A searchable connection tree. It reports single selections to the selected node, answers
    /// messenger requests for the selected nodes, and raises TreeDoubleClick on a double click.
    /// </summary>
    public class SelectConnectionControl : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        private bool _contentLoaded;
        /// <summary>
        /// True between a NotifyTreeSearchStart and the following NotifyTreeSearchEnd; while it is
        /// set, selection changes are not reported to nodes.
        /// </summary>
        private bool _searching;
        internal SearchControl search;
        internal ICSharpCode.TreeView.SharpTreeView treeView1;
        /// <summary>
        /// Raised with this control as sender and the original mouse arguments.
        /// </summary>
        public event EventHandler TreeDoubleClick;
        public SelectConnectionControl()
        {
            this.InitializeComponent();

            // All three registrations are per instance, so search messages reach every live
            // instance; only DoGetSelectedTreeNodes checks which tree a message concerns.
            Messenger.Default.Register<Core.Messages.NotifyTreeSearchStart>(this, SearchStart);
            Messenger.Default.Register<Core.Messages.NotifyTreeSearchEnd>(this, SearchEnd);
            Messenger.Default.Register<Core.Messages.GetSelectedTreeNodes>(this, DoGetSelectedTreeNodes);
        }

        /// <summary>
        /// Answers only when this tree's root is a TreeNodeBase whose Manager equals the
        /// requester's. If the root is missing or of another type, the left side is null, which
        /// still matches a request whose Manager is null. Selected items that are not TreeNodeBase
        /// are skipped, and the rest are appended to the caller's list in SelectedItems order.
        /// </summary>
        private void DoGetSelectedTreeNodes(Core.Messages.GetSelectedTreeNodes obj)
        {
            if ((treeView1.Root as Core.TreeModel.TreeNodeBase)?.Manager != obj.Manager)
            {
                return;
            }

            foreach (var x in treeView1.SelectedItems)
            {
                var n = x as Core.TreeModel.TreeNodeBase;
                if (n != null)
                {
                    obj.Nodes.Add(n);
                }
            }
        }

        private void SearchEnd(Core.Messages.NotifyTreeSearchEnd obj)
        {
            _searching = false;
        }

        private void SearchStart(Core.Messages.NotifyTreeSearchStart obj)
        {
            // The flag is set before UnselectAll, so tree_SelectionChanged ignores the
            // SelectionChanged raised by clearing the selection.
            _searching = true;
            treeView1.UnselectAll();
        }

        /// <summary>
        /// While no search is running, exactly one selected node gets NotifySelected; zero or
        /// several selected nodes trigger nothing.
        /// </summary>
        private void tree_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_searching)
            {
                return;
            }
            // Cast throws InvalidCastException if any selected item is not a TreeNodeBase.
            var selectedItems = treeView1.SelectedItems.Cast<Core.TreeModel.TreeNodeBase>().ToList();
            if (selectedItems.Count == 1)
            {
                selectedItems[0].NotifySelected();
            }
        }
        private void treeDblClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The null check skips raising the event when nothing has subscribed.
            if (TreeDoubleClick != null)
            {
                TreeDoubleClick(this, e);
            }
        }
        /// <summary>
        /// Connect runs for ids 1 and 2 right after LoadComponent, so treeView1 and its handlers
        /// are in place before the constructor registers the messenger handlers that use it.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/TeldaVan;component/src/controls/selectconnectioncontrol.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
                // The XAML has no class of its own, so its named parts are connected here.
                ((System.Windows.Markup.IComponentConnector)this).Connect(1, FindName("search"));
                ((System.Windows.Markup.IComponentConnector)this).Connect(2, FindName("treeView1"));
            }
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }

        [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            // Id 1 stores the search box. Id 2 stores the tree and subscribes the selection and
            // double-click handlers, so reporting starts as soon as the layout is loaded. Any
            // other id marks the content as loaded.
            switch (connectionId)
            {
                case 1:
                    this.search = (SearchControl)target;
                    return;

                case 2:
                    this.treeView1 = (ICSharpCode.TreeView.SharpTreeView)target;
                    this.treeView1.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.tree_SelectionChanged);
                    this.treeView1.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.treeDblClick);
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
