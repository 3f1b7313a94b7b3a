/*
 * Edits one filter expression by pairing a transformation chosen in lbxTransform with a value
 * typed in tbxValue. Setting Value splits an incoming expression back into those two parts through
 * FilterParser. OK recombines them, with Custom keeping the raw text, and Clear closes with an
 * empty result.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.FilterParser;
using System;
using System.Windows;

namespace TeldaVan.Windows
{
    /// <summary>
    /// Interaction logic for EditFilterWindow.xaml
    /// </summary>
    public partial class EditFilterWindow : Themes.WindowBase
    {
        /// <summary>
        /// Holds the text handed back to the caller after the window closes; Clear leaves it empty.
        /// </summary>
        public string Result = "";

        public EditFilterWindow()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            var op = (FilterLineTransformation)Enum.Parse(typeof(FilterLineTransformation), lbxTransform.SelectedValue.ToString());
            if (op == FilterLineTransformation.Custom)
            {
                Result = tbxValue.Text;
            }
            else
            {
                Result = FilterParser.GetTrasformExpression(op, tbxValue.Text);
            }
            Close();
        }

        public string Value
        {
            get
            {
                return Result;
            }
            set
            {
                var op = FilterParser.GetExpressionTransformation(value ?? "");
                lbxTransform.SelectedValue = op.ToString();
                // When an empty value comes back as Custom, NotEmpty is preselected instead.
                if(op == FilterLineTransformation.Custom && String.IsNullOrEmpty(value))
                {
                    lbxTransform.SelectedValue = FilterLineTransformation.NotEmpty.ToString();
                }
                var txt = value ?? "";
                // For a transformation other than Custom, only the part after the first newline is
                // shown as the editable value.
                if (op != FilterLineTransformation.Custom)
                {
                    txt = txt.Split(new[] { '\n' }, 2)[1];
                }
                tbxValue.Text = Result = txt;
                Result = value;
            }
        }
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            Result = "";
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            HelpSystem.OpenHelp(HelpTopic.Filters);
        }
    }
}
