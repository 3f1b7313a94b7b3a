using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using System.Linq;

namespace TeldaVan.Core.Editors
{
    /// <summary>
    /// Represents cursor position in xml-document with movement functions
    /// </summary>
    public struct DocumentPosition
    {
        /// <summary>
        /// Contains reference to xml-text
        /// </summary>
        public TextDocument Document;

        /// <summary>
        /// Cursor position in the text
        /// </summary>
        public int Offset;

        /// <summary>
        /// Limiter
        /// </summary>
        public int? MaxOffset, MinOffset;


        /// <summary>
        /// Constructor
        /// </summary>
        public DocumentPosition(TextDocument document, int offset, bool limitLine = true)
        {
            Document = document;
            Offset = offset;
            // With limitLine, movement is bounded by the current line: MinOffset is the line start
            // and MaxOffset its end, excluding the line break.
            if (limitLine)
            {
                //calculate position in the current line
                var ln = document.GetLineByOffset(offset);
                MinOffset = ln.Offset;
                MaxOffset = ln.EndOffset;
            }
            else
            {
                //not limited
                MinOffset = null;
                MaxOffset = null;
            }
        }

        /// <summary>
        /// Current char
        /// </summary>
        public char Current
        {
            get
            {
                // Throws if Offset is at or past the end of the text.
                return Document.GetCharAt(Offset);
            }
        }
        #region Moving methods
        /// <summary>
        /// Генерализированная функция перемещения курсора по тексту
        /// </summary>
        /// <param name="allow">Список символов, разрешённых для прохождения</param>
        /// <param name="stopAt">Список символов, на котором нужно остановиться</param>
        /// <param name="allowFunc">Функция, проверяющая следующие символы на возможность прохождения</param>
        /// <param name="stopAtFunc">Функция, проверяющая следующие символы на необходимость остановки</param>
        void Move(int step,string allow=null,string stopAt=null,
            Func<char,bool> allowFunc=null,
            Func<char,bool> stopAtFunc=null,
            StringBuilder builder=null, int maxSteps=int.MaxValue)
        {
            while (true)
            {
                // The loop ends on the step count, a bound, or a character test, whichever comes
                // first.
                if (maxSteps == 0) { return; }
                int newPos = Offset + step;
                // Bounds are checked against the target offset, so the cursor never leaves
                // [MinOffset, MaxOffset] or the document.
                if ((MinOffset != null) && (newPos < MinOffset)) { return; }
                if ((MaxOffset != null) && (newPos > MaxOffset)) { return; }
                if (newPos < 0) { return; }
                // The last character of the document can never be entered, so Offset stays below
                // TextLength.
                if (newPos >= Document.TextLength) { return; }
                // The tests apply to the character under the cursor before the step, not the one
                // being stepped onto; a stop character therefore stays current, e.g. stopping at
                // '<' leaves Current == '<'.
                char c = Document.GetCharAt(Offset);
                if ((allow!=null)&&(!allow.Contains(c))) //should allow to go
                {
                    return;
                }
                if ((stopAt!=null)&&(stopAt.Contains(c))) //should stop
                {
                    return;
                }
                if ((allowFunc!=null)&&(!allowFunc(c))) //should allow to go
                {
                    return;
                }
                if ((stopAtFunc!=null)&&(stopAtFunc(c))) //should stop
                {
                    return;
                }
                if ((builder!=null)) //save char to Builder
                {
                    builder.Append(c);
                }
                Offset += step;
                maxSteps--;
            }

        }
        /// <summary>
        /// Moving to the left
        /// </summary>
        public void MoveLeft(string allow=null,string stopAt=null,
             Func<char,bool> allowFunc=null,
            Func<char,bool> stopAtFunc=null,
            StringBuilder builder = null, int maxSteps = int.MaxValue)
        {
            Move(-1,allow,stopAt,allowFunc
                , stopAtFunc, builder, maxSteps);
        }
        /// <summary>
        /// Moving to the right
        /// </summary>
        public void MoveRight(string allow=null,string stopAt=null,
             Func<char,bool> allowFunc=null,
            Func<char,bool> stopAtFunc=null,
            StringBuilder builder = null, int maxSteps = int.MaxValue)
        {
            Move(1,allow,stopAt,allowFunc
                , stopAtFunc, builder, maxSteps);
        }
        /// <summary>
        /// skips attribute
        /// </summary>
        public void MoveOverAttribute()
        {
            // Moves to the next quote within the bounds, then skips the quoted value.
            MoveRight(null, "'\"",null,null, null,int.MaxValue);
            MoveOverAttributeValue();
        }
        /// <summary>
        /// skips attribute value
        /// </summary>
        public XmlAttributeValueInfo MoveOverAttributeValue()
        {
            char quote = Current;
            // Returns null when the cursor is not on a quote, so callers must check the result.
            if ((quote == '\'') || (quote == '\"')) //is quote ?
            {
                XmlAttributeValueInfo res = new XmlAttributeValueInfo();
                res.Delimiter = quote;
                MoveRight(null,null,null,null,null,1);//step over 1 char
                res.BeginOffset=Offset;
                StringBuilder builder = new StringBuilder();
                // Collects every character up to, but not including, the matching quote of the
                // same kind.
                MoveRight(null,quote.ToString(), null, null, builder, int.MaxValue); //next ' or "
                res.Value = builder.ToString();
                res.EndOffset = Offset; //save current pos as end pos
                // If no closing quote exists inside the bounds, IsInded stays false and EndOffset
                // is where the move stopped.
                if (Current==quote) //if quote 
                {
                    MoveRight(null, null, null, null, null, 1); //step over quote
                    res.IsInded = true;
                }
                return res;
                
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Следующая
        /// </summary>
        public DocumentPosition Right
        {
            get
            {
                // DocumentPosition is a struct, so the copy moves while this position stays
                // unchanged.
                DocumentPosition res = this;
                res.MoveRight(null, null, null, null, null,1);
                return res;
            }
        }
        /// <summary>
        /// Предыдущая
        /// </summary>
        public DocumentPosition Left
        {
            get
            {
                DocumentPosition res = this;
                res.MoveLeft(null, null, null, null, null, 1);
                return res;
            }
        }
        #region Substrings
        /// <summary>
        /// Выделяет строку из документа от текущей позиции до какой-либо другой
        /// </summary>
        public string Substring(DocumentPosition stop)
        {
            if (Offset > stop.Offset)
            {
                // A reversed range or a position from another document is rejected, not given an
                // empty string.
                throw new InvalidOperationException();
            }
            if (Document != stop.Document)
            {
                throw new InvalidOperationException();
            }
            return Document.GetText(Offset, stop.Offset - Offset);
        }
        /// <summary>
        /// Substring of specified length
        /// </summary>
        public string Substring(int length)
        {
            return Document.GetText(Offset, length);
        }
        #endregion
        #region Parse Xml Tag
        /// <summary>
        /// Parses tags under cursor
        /// </summary>
        /// <returns>null if cursor not in valid position</returns>
        public XmlTagPosition AnalyseTagPosition()
        {
            var first = this;
            var last = this;
            // Both ends stop on the nearest '<' or '>'; the tag is valid only if the left one is
            // '<' and the right one is '>', e.g. in "<a x='1'>", with the cursor on x, first is at
            // '<' and last at '>'.
            first.MoveLeft(null, "<>",null,null,null,int.MaxValue);
            last.MoveRight(null, "<>",null,null,null,int.MaxValue);
            if (first.Current != '<') { return null; } //not found begin
            if (last.Current != '>') { return null; } //not found end
            var pos = first;
            // All following scanning is confined to the tag between '<' and '>'.
            pos.MinOffset=first.Offset;
            pos.MaxOffset=last.Offset;
            pos.MoveRight(null,null,null,null,null,1); //skip '<'
            pos.MoveRight(null,null,char.IsLetterOrDigit); //move over tag name 
            // Text from just after '<' to the end of the letters and digits, e.g. "a" for "<a
            // x='1'>".
            string tagName = first.Right.Substring(pos).Trim();
            var res = new XmlTagPosition();
            res.TagName = tagName;
            res.BeginTagOffset = first.Offset;
            res.EndTagOffset = last.Offset;
            // Each pass reads one name=value pair; the loop relies on pos moving forward on every
            // pass.
            while (pos.Offset<last.Offset)
            {
                var _pos0 = pos;
                var attrvalue = "";
                pos.MoveRight(null, "=");
                var _pos1 = pos;
                _pos1.MoveLeft(null, null, null, null, null, 1);
                // Goes back from '=' over spaces, then over the name's letters and digits, to find
                // where the name starts.
                _pos1.MoveLeft(null, null, char.IsWhiteSpace);
                _pos1.MoveLeft(null, null, char.IsLetterOrDigit);
                string attrname = _pos1.Substring(pos).Trim();
                pos.MoveRight(null, null, null, null, null, 1);
                var _pos2 = pos;
                // Looks for a quote before the next '='; reaching '=' first means this attribute
                // has no quoted value, and scanning restarts just after the '=' already found.
                pos.MoveRight(null, "='\"");
                XmlAttributeValueInfo vals = null;
                if (pos.Current=='=')
                {
                    pos = _pos2;
                    pos.MoveRight(null, null, null, null, null, 1);
                }
                else
                {
                    vals = pos.MoveOverAttributeValue();
                    
                    if (vals != null)
                    {
                        attrvalue = vals.Value;
                    }
                }
                res.Attributes.Add(new XmlAttributePosition()
                { BeginAttr = _pos0, Name = attrname, Value = attrvalue });
                // The attribute whose span, from the end of the previous attribute through its
                // value, contains the original cursor becomes the current one.
                if ((Offset>=_pos0.Offset)&&(Offset<=pos.Offset)) //current position here
                {
                    res.CurrentAttribute = attrname;
                    if (vals != null)
                    {
                        res.AttrValue = vals;
                        // True when the cursor is within the quoted text, including the positions
                        // right after the opening quote and on the closing quote.
                        res.IsInValue = (Offset >= (vals.BeginOffset)) && (Offset <= vals.EndOffset);
                    }
                }
            }
            var _spos = last;
            // Moves left over '>', '/' and spaces from the end of the tag, so new attributes go
            // just after the last real character, e.g. before " />".
            _spos.MoveLeft(">/ ", null,null,null,null,int.MaxValue);
            res.InsertAttributeOffset = _spos.Offset + 1;
            return res;
        }
        #endregion
    }

    /// <summary>
    /// Represents positions
    /// </summary>
    public class XmlAttributeValueInfo
    {
        /// <summary>
        /// Begin of attribute
        /// </summary>
        public int BeginOffset;
        /// <summary>
        /// End of atrtribute
        /// </summary>
        public int EndOffset;
        /// <summary>
        /// Attribute value
        /// </summary>
        public string Value;
        /// <summary>
        /// Delimiter
        /// </summary>
        public char Delimiter;
        /// <summary>
        /// Closed flag
        /// </summary>
        public bool IsInded;

    }

    /// <summary>
    /// Xml tag position
    /// </summary>
    public class XmlTagPosition
    {
        /// <summary>
        /// Tag name
        /// </summary>
        public string TagName;
        /// <summary>
        /// Begin tag offset
        /// </summary>
        public int BeginTagOffset;
        /// <summary>
        /// End tag offset
        /// </summary>
        public int EndTagOffset;
        /// <summary>
        /// Current attribute
        /// </summary>
        public string CurrentAttribute;
        /// <summary>
        /// Offset of attribute to insert
        /// </summary>
        public int InsertAttributeOffset;
        /// <summary>
        /// Attribute value
        /// </summary>
        public XmlAttributeValueInfo AttrValue;
        /// <summary>
        /// Flags the current possition on value
        /// </summary>
        public bool IsInValue;

        /// <summary>
        /// Attributes
        /// </summary>
        public List<XmlAttributePosition> Attributes = new List<XmlAttributePosition>();
        /// <summary>
        /// Gets attribute value 
        /// </summary>
        public string GetAttributeValue(string name)
        {
            // Returns the value of the first attribute with that name, or null if there is none.
            return Attributes.Where(attr => attr.Name == name).Select(attr => attr.Value).FirstOrDefault();
        }

        /// <summary>
        /// Formatted attributes text
        /// </summary>
        public string AttributesText
        {
            get
            {
                return String.Join(",", Attributes.Select(a => String.Format("{0}='{1}'", a.Name, a.Value)).ToArray());
            }
        }

        /// <summary>
        /// Check attribute
        /// </summary>
        public bool HasAttribute(string name)
        {
            return Attributes.Any(a => a.Name == name);
        }
    }
    /// <summary>
    /// Xml attribute positioning
    /// </summary>
    public class XmlAttributePosition
    {
        /// <summary>
        /// Begin position
        /// </summary>
        public DocumentPosition BeginAttr;
        /// <summary>
        /// Name
        /// </summary>
        public string Name;
        /// <summary>
        /// Value
        /// </summary>
        public string Value;

    }
}
