/*
 * Backs a go-to-line dialog. The text box binds to LineNumberText, IsValid accepts an integer from
 * 1 to LineNumberCount, and LineNumber converts between the text and an int in both directions.
 */
#region Using Directives

using System;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;

#endregion

namespace TeldaVan.Core.DialogModels
{
    public class LineNumberDialogModel: ViewModelBase
    {
        public int LineNumberCount
        {
            get;
            set;
        }

        public int LineNumber
        {
            get
            {
                // Int32.Parse throws on non-numeric text, so read this only when IsValid is true.
                return Int32.Parse(LineNumberText);
            }
            set
            {
                LineNumberText = value.ToString();
            }
        }

        public string LineNumberLabel
        {
            get
            {
                return $"Line number (1-{LineNumberCount}):";
            }
        }

        private string _lineNumberText;
        public string LineNumberText
        {
            get
            {
                return _lineNumberText;
            }
            set
            {
                _lineNumberText = value;
                NotifyChanged(nameof(IsValid));
            }
        }

        public bool IsValid
        {
            get
            {
                // With 120 lines, "0", "121" and "abc" all fail, and "120" passes.
                return Int32.TryParse(LineNumberText, out int lineNum) && lineNum>=1 && lineNum<=LineNumberCount;
            }
        }
    }
}
