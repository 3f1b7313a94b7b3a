/*
 * Shows a message with a caller-chosen set of buttons and records which one was pressed. The
 * constructor wraps each button string in a ButtonItem that carries its position and a generated
 * name, then binds the resulting Model as DataContext. A click stores the button's Tag as Result
 * and closes the window.
 */
using TeldaVan.Themes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Interaction logic for CustomConfirmWindow.xaml
    /// </summary>
    public partial class CustomConfirmWindow : WindowBase
    {
        public class ButtonItem
        {
            public String Name;
            public String Text { get; set; }
            public int Index { get; set; }
        }

        public class Model
        {
            public List<ButtonItem> Buttons { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Stays null when the window is closed without a button click, so callers can tell a
        /// dismissal from a choice.
        /// </summary>
        public int? Result = null;

        public CustomConfirmWindow(string message, params string[] buttons)
        {
            InitializeComponent();
            Model model = new Model
            {
                Message = message,
                Buttons = buttons.Select(b => new ButtonItem { Text = b }).ToList()
            };
            // Index follows the order of the params array: for ("msg", "Yes", "No"), Yes gets
            // index 0 and name button0, and No gets index 1 and name button1.
            for (int i = 0; i < model.Buttons.Count; i++)
            {
                model.Buttons[i].Index = i;
                model.Buttons[i].Name = "button" + i;
            }
            DataContext = model;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            var btn = ((Button)sender);
            Result = (int)btn.Tag;
            Close();
        }
    }
}
