/*
 * Holds the user-editable CSV format settings as strings and flags, raising a change notification
 * on every set, and copies them onto a DbShell CsvFile through FillCsvFileProps. Single-character
 * settings stay strings and are cut to their first character only when copied. GetCsvDelimiter
 * maps the delimiter names "(SPACE)" and "(TAB)" to real characters. The owning tablespaces
 * subscribe to PropertyChanged to learn of edits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Utility;
using DbShell.Core;
using DbShell.Core.Utility;

namespace TeldaVan.Core.Jobs
{
    public class CsvFileProperties : ViewModelBase
    {
        string _delimiter;
        string _quote;
        string _encoding;
        string _escape;
        string _comment;
        bool _hasHeaders;
        bool _trimSpaces;
        CsvQuotingMode _quotingMode;

        /// <summary>
        /// Defaults are a comma delimiter, a double-quote quote, a backslash escape, '#' comments,
        /// UTF-8, a header row, no trimming and escape quoting. Each assignment goes through its
        /// setter and so raises a notification, before any listener can be attached.
        /// </summary>
        public CsvFileProperties()
        {
            Delimiter = ",";
            Quote = "\"";
            Encoding = "utf-8";
            Escape = "\\";
            Comment = "#";
            HasHeaders = true;
            TrimSpaces = false;
            QuotingMode = CsvQuotingMode.Escape;
        }

        [XmlElem]
        public string Delimiter
        {
            get { return _delimiter; }
            // Setters store and notify without comparing to the old value, so assigning the same
            // value still reaches listeners as a change.
            set
            {
                _delimiter = value;
                NotifyChanged("Delimiter");
            }
        }

        [XmlElem]
        public string Quote
        {
            get { return _quote; }
            set
            {
                _quote = value;
                NotifyChanged("Quote");
            }
        }

        [XmlElem]
        public string Encoding
        {
            get { return _encoding; }
            set
            {
                _encoding = value;
                NotifyChanged("Encoding");
            }
        }

        [XmlElem]
        public string Escape
        {
            get { return _escape; }
            set
            {
                _escape = value;
                NotifyChanged("Escape");
            }
        }

        [XmlElem]
        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                NotifyChanged("Comment");
            }
        }

        [XmlElem]
        public bool HasHeaders
        {
            get { return _hasHeaders; }
            set
            {
                _hasHeaders = value;
                NotifyChanged("HasHeaders");
            }
        }

        [XmlElem]
        public bool TrimSpaces
        {
            get { return _trimSpaces; }
            set
            {
                _trimSpaces = value;
                NotifyChanged("TrimSpaces");
            }
        }

        [XmlElem]
        public CsvQuotingMode QuotingMode
        {
            get { return _quotingMode; }
            set
            {
                _quotingMode = value;
                NotifyChanged("QuotingMode");
            }
        }

        /// <summary>
        /// Web names of the encodings offered for choosing. Encoding is expected to hold one of
        /// them, since FillCsvFileProps converts it back with EncodingFromWebName.
        /// </summary>
        public List<string> Encodings
        {
            get { return DbShell.Driver.Common.Utility.EncodingTypeConverter.WebNames; }
        }

        /// <summary>
        /// Comment, Escape and Quote pass only their first character. An empty string gives '\0',
        /// and a null string makes FirstOrDefault throw ArgumentNullException.
        /// </summary>
        public void FillCsvFileProps(CsvFile file)
        {
            file.Comment = Comment.FirstOrDefault();
            file.Delimiter = GetCsvDelimiter(Delimiter);
            file.Encoding = EncodingTypeConverter.EncodingFromWebName(Encoding);
            file.Escape = Escape.FirstOrDefault();
            file.HasHeaders = HasHeaders;
            file.Quote = Quote.FirstOrDefault();
            file.QuotingMode = QuotingMode;
            file.TrimSpaces = TrimSpaces;
        }

        /// <summary>
        /// Maps "(SPACE)" to ' ' and "(TAB)" to '\t'. Any other name yields its first character,
        /// e.g. ";" gives ';' and "" gives '\0'. A null name matches neither case and throws in
        /// FirstOrDefault.
        /// </summary>
        public static char GetCsvDelimiter(string delimiterName)
        {
            switch (delimiterName)
            {
                case "(SPACE)":
                    return ' ';
                case "(TAB)":
                    return '\t';
                default:
                    return delimiterName.FirstOrDefault();
            }
        }
    }
}
