/*
 * A search box that hands its cleaned text to a bound SearchCommand. The search runs at once on
 * Enter, Escape, the clear button or an accepted filter dialog, and otherwise one second after
 * typing stops. Each text change restarts a DispatcherTimer, and the tick searches and then stops
 * the timer, so one pause in typing gives one search. Escape and the clear button also empty the
 * box and move focus to OwnerControl when one is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TeldaVan.Core;
using TeldaVan.Core.Utility;
using System.Windows.Threading;
using TeldaVan.Core.Filtering;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace TeldaVan.Controls
{
    /// <summary>
    /// Interaction logic for SearchControl.xaml
    /// </summary>
    public partial class SearchControl : UserControl
    {
        public SearchControl()
        {
            InitializeComponent();
            _timer.Tick += _timer_Tick;
            _timer.Interval = TimeSpan.FromSeconds(1);
        }

        DispatcherTimer _timer = new DispatcherTimer();

        ICommand _editTextFilterCommand;

        public ICommand EditTextFilterCommand
        {
            get
            {
                // The command is created on first read, and the same instance is returned
                // afterwards.
                if (_editTextFilterCommand == null)
                    _editTextFilterCommand = new RelayCommand(p => EditTextFilterDialog(p.ToString()));
                return _editTextFilterCommand;
            }
        }


        void EditTextFilterDialog(string arg)
        {
            CustomAutoFilterModelObject model = new CustomAutoFilterModelObject();
            EditFilterDialog(arg, model);
        }

        /// <summary>
        /// The dialog model is seeded from the argument. The built filter is written into the box
        /// and searched only when the dialog returns true, so cancelling leaves the text unchanged.
        /// </summary>
        void EditFilterDialog(string arg, CustomAutoFilterModelBase model)
        {
            model.InitializeArg(arg);
            if (Injecting.Dialog.CustomAutoFilterDialog(model))
            {
                textbox.Text = model.BuildFilter();
                DispatchSearch();
            }
        }

        void _timer_Tick(object sender, EventArgs e)
        {
            DispatchSearch();
            _timer.Stop();
        }



        public ICommand SearchCommand
        {
            get { return (ICommand)GetValue(SearchCommandProperty); }
            set { SetValue(SearchCommandProperty, value); }
        }

        public static readonly DependencyProperty SearchCommandProperty =
            DependencyProperty.Register("SearchCommand", 
            typeof(ICommand), typeof(SearchControl),new FrameworkPropertyMetadata(null));

        public string SearchText
        {
            get { return (string)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }

        public static readonly DependencyProperty SearchTextProperty =
            DependencyProperty.Register("SearchText", typeof(string), typeof(SearchControl), 
            new PropertyMetadata(SearchTextChanged));

        /// <summary>
        /// Copies an outside SearchText value into the box. A null value is ignored, so the box
        /// keeps its current text; nothing here writes the box text back to the property.
        /// </summary>
        static void SearchTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SearchControl searchControl = (SearchControl)d;
            if (e.NewValue==null)
            {
                return;
            }
            searchControl.TextBox.Text = e.NewValue.ToString();
        }

        private void textbox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                DispatchSearch();
                return;
            }
            
            if (e.Key == Key.Escape)
            {
                textbox.Text = "";
                if (OwnerControl != null)
                    OwnerControl.Focus();
                e.Handled = true;
                DispatchSearch();
                return;
            }

        }

        public void DispatchSearch()
        {
            string text = textbox.Text;
            StringBuilder sb = new StringBuilder();
            // Characters below 32, such as tab or newline, are dropped before the command sees the
            // text; for example, "ab\tc" becomes "abc".
            foreach (var c in text)
            {
                if (c >= 32)
                    sb.Append(c);
            }
            text = sb.ToString();

            // When no command is bound, or CanExecute refuses the cleaned text, nothing happens.
            if (SearchCommand != null && SearchCommand.CanExecute(text))
            {
                SearchCommand.Execute(text);
            }
        }

        public TextBox TextBox
        {
            get { return textbox; }
            
        }



        public Control OwnerControl { get; set; }

        /// <summary>
        /// Handled in the preview phase, so Down moves focus to OwnerControl before the text box
        /// gets the key.
        /// </summary>
        private void textbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (OwnerControl !=null)
                    OwnerControl.Focus();
                e.Handled = true;
                return;
            }

        }

        private void textbox_textChanged(object sender, TextChangedEventArgs e)
        {
            // Stopping and then starting resets the countdown, so the search fires one second
            // after the last change.
            _timer.Stop();
            _timer.Start();
            
        }

        public object SearchContent
        {
            get { return textbox.Watermark; }
            set { textbox.Watermark = value; }
        }

        private void btnClearFilterClick(object sender, RoutedEventArgs e)
        {
            textbox.Text = "";
            if (OwnerControl != null)
                OwnerControl.Focus();
            DispatchSearch();
        }

        private void btnFilterMenuClick(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;

            // The menu comes from the control's resources, and its DataContext is set to this
            // control so bindings inside it resolve against it; it opens below the clicked button.
            ContextMenu menu = (ContextMenu)Resources["ctxMenuFilter"];
            menu.DataContext = this;
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
