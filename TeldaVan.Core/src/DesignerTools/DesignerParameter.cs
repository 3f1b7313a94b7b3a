/*
 * Models one named parameter for a designer: its declared and detected types, comment, default and
 * current value, with change notification on the main settable properties. The current value is
 * kept as a string in ActualValue, and DateTimeValue, LogicalValue and TimeIntervalValue convert
 * to and from it. UsedType resolves the effective type, which GenSql uses to emit a SQL variable
 * declaration and assignment.
 */
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Utility;
using static DbShell.Driver.Common.Utility.FilterParserTool;
using System;
using System.Xml;

namespace TeldaVan.Core.DesignerTools
{
    public class DesignerParameter : ViewModelBase
    {
        /// <summary>
        /// Backing fields for properties whose setters store the value and then call NotifyChanged
        /// with the property's name.
        /// </summary>
        string _name;
        DesignerParameterType _parameterType;
        string _comment;
        string _defaultValue;
        string _actualValue;

        [XmlElem]
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyChanged("Name");
            }
        }

        [XmlElem]
        public DesignerParameterType ParameterType
        {
            get { return _parameterType; }
            set
            {
                _parameterType = value;
                NotifyChanged("ParameterType");
            }
        }

        [XmlElem]
        public ExpressionType DetectedType { get; set; }

        /// <summary>
        /// An explicit ParameterType wins. For Auto, DetectedType maps to its matching type, so
        /// Numeric gives Number, and any other detected value falls back to String. Interval is
        /// reached only when set explicitly.
        /// </summary>
        public DesignerParameterType UsedType
        {
            get
            {
                if (ParameterType != DesignerParameterType.Auto) {
                    return ParameterType;
                }
                switch (DetectedType) {
                    case ExpressionType.DateTime:
                        return DesignerParameterType.DateTime;
                    case ExpressionType.Logical:
                        return DesignerParameterType.Logical;
                    case ExpressionType.Numeric:
                        return DesignerParameterType.Number;
                    case ExpressionType.String:
                        return DesignerParameterType.String;
                }

                return DesignerParameterType.String;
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

        public bool CommentDefined{ get
        {
            return !String.IsNullOrWhiteSpace(Comment);
        }}

        [XmlElem]
        public string DefaultValue
        {
            get { return _defaultValue; }
            set
            {
                _defaultValue = value;
                NotifyChanged("DefaultValue");
            }
        }

        [XmlElem]
        public string ActualValue
        {
            get { return _actualValue; }
            set
            {
                _actualValue = value;
                NotifyChanged("ActualValue");
            }
        }

        /// <summary>
        /// A null or unparsable ActualValue reads as today's date, and parsing follows the current
        /// culture. The setter stores the sortable form with a space instead of T, as yyyy-MM-dd
        /// HH:mm:ss.
        /// </summary>
        public DateTime DateTimeValue
        {
            get
            {
                if (ActualValue == null)
                {
                    return DateTime.Today;
                }
                DateTime resdate;
                if (DateTime.TryParse(ActualValue, out resdate))
                {
                    return resdate;
                }
                return DateTime.Today;
            }
            set
            {
                ActualValue = value.ToString("s").Replace('T', ' ');
            }
        }

        /// <summary>
        /// Wraps ActualValue in a new TimeInterval on each read and stores the interval's
        /// IntervalId on write.
        /// </summary>
        public TimeInterval TimeIntervalValue
        {
            get
            {
                return new TimeInterval(ActualValue);
            }
            set
            {
                ActualValue = value.IntervalId;
            }
        }

        /// <summary>
        /// Only the exact string "1" reads as true; null, "0", "true" and anything else read as
        /// false. Writes store "1" or "0".
        /// </summary>
        public bool LogicalValue
        {
            get
            {
                return ActualValue == "1";
            }
            set
            {
                ActualValue = value ? "1" : "0";
            }
        }

        /// <summary>
        /// Returns a new editor model on each read. The model is flagged by whether the used type
        /// is Interval and bound to TimeIntervalValue through getter and setter delegates, so edits
        /// write back into ActualValue.
        /// </summary>
        public TeldaVan.Core.DialogModels.TimeIntervalEditorModel TimeIntervalEditor
        {
            get
            {
                return new TeldaVan.Core.DialogModels.TimeIntervalEditorModel(this.UsedType == DesignerParameterType.Interval,
                    ()=>{
                        return TimeIntervalValue;
                    },
                    x=>{
                        TimeIntervalValue = x;
                    }
                );
            }
        }

        /// <summary>
        /// True when the type is set explicitly or when Comment or DefaultValue holds
        /// non-whitespace text; ActualValue alone does not count.
        /// </summary>
        public bool IsSomthingAssigned
        {
            get
            {
                if (ParameterType != DesignerParameterType.Auto)
                {
                    return true;
                }
                if (!String.IsNullOrWhiteSpace(Comment)) {
                    return true;
                }
                if (!String.IsNullOrWhiteSpace(DefaultValue))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Round-trips ParameterType by enum name. Enum.Parse is case-sensitive here and throws on
        /// a name that is not a member.
        /// </summary>
        public string ParameterTypeString
        {
            get
            {
                return ParameterType.ToString();
            }
            set
            {
                ParameterType = (DesignerParameterType)Enum.Parse(typeof(DesignerParameterType), value);
            }
        }

        public void SaveToXml(XmlElement xml)
        {
            XmlTool.SaveProperties(this, xml);
        }

        public void LoadFromXml(XmlElement xml)
        {
            XmlTool.LoadProperties(this, xml);
        }

        public void GenSql(ISqlDumper dmp){
            var t = this.UsedType;
            switch (t) {
                case DesignerParameterType.Number:
                    dmp.Put(String.Format("^declare @{0} ^float; ^set @{1} = %v", Name, Name), this.ActualValue);
                    break;
                case DesignerParameterType.Logical:
                    dmp.Put(String.Format("^declare @{0} ^bit; ^set @{1} = %v", Name, Name), this.LogicalValue ? 1 : 0);
                    break;
                case DesignerParameterType.DateTime:
                    dmp.Put(String.Format("^declare @{0} ^datetime; ^set @{1} = %v", Name, Name), this.DateTimeValue);
                    break;
                // Intervals declare two variables, @Name_from and @Name_to, filled from the
                // interval's From and To in that order.
                case DesignerParameterType.Interval:
                    var ti = this.TimeIntervalValue;
                    dmp.Put(String.Format("^declare @{0}_from ^datetime; ^set @{1}_from = %v" + 
                        ";^declare @{2}_to ^datetime; ^set @{3}_to = %v", Name, Name, Name, Name), ti.From, ti.To);
                    break;
                // String, and any type not matched above, becomes nvarchar(max) holding
                // ActualValue.
                default:
                    dmp.Put(String.Format("^declare @{0} ^nvarchar(^max); ^set @{1} = %v", Name, Name), this.ActualValue);
                    break;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Reads ParameterType rather than UsedType, so Auto gives nvarchar(max) whatever type was
        /// detected, and Interval does too.
        /// </summary>
        public string SqlDataType
        {
            get {
                switch (this.ParameterType) {
                    case DesignerParameterType.DateTime:
                        return "datetime";
                    case DesignerParameterType.Logical:
                        return "bit";
                    case DesignerParameterType.Number:
                        return "float";
                    case DesignerParameterType.String:
                        return "nvarchar(max)";
                    default:
                        return "nvarchar(max)";
                }
            }
        }
    }
}
