using System.Collections.Generic;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Filtering
{
    /// <summary>
    /// Model of the custom filter dialog: up to two conditions (an operator and a value each),
    /// joined by AND or OR. InitializeArg preselects the operator chosen in the filter menu;
    /// BuildFilter writes the filter text (conditions with an empty value are left out). In filter
    /// texts a space joins conditions with AND and a comma with OR.
    /// </summary>
    public abstract class CustomAutoFilterModelBase : ViewModelBase
    {
        private string _operator1, _operator2, _value1, _value2;
        private bool _isAnd = true;

        /// <summary>
        /// Operators offered, by id (the menu argument) with their captions.
        /// </summary>
        public abstract List<KeyValuePair<string, string>> Operators { get; }

        public string Operator1
        {
            get { return _operator1; }
            set { _operator1 = value; NotifyChanged("Operator1"); }
        }

        public string Value1
        {
            get { return _value1; }
            set { _value1 = value; NotifyChanged("Value1"); }
        }

        public string Operator2
        {
            get { return _operator2; }
            set { _operator2 = value; NotifyChanged("Operator2"); }
        }

        public string Value2
        {
            get { return _value2; }
            set { _value2 = value; NotifyChanged("Value2"); }
        }

        public bool IsAnd
        {
            get { return _isAnd; }
            set { _isAnd = value; NotifyChanged("IsAnd"); NotifyChanged("IsOr"); }
        }

        public bool IsOr
        {
            get { return !IsAnd; }
            set { IsAnd = !value; }
        }

        /// <summary>
        /// Text shown above the conditions.
        /// </summary>
        public virtual string Message
        {
            get { return "Show rows where the value:"; }
        }

        public virtual void InitializeArg(string arg)
        {
            Operator1 = arg;
            if (Operator2 == null)
                Operator2 = arg;
        }

        public string BuildFilter()
        {
            var c1 = BuildCondition(Operator1, Value1);
            var c2 = BuildCondition(Operator2, Value2);
            if (c1 == null)
                return c2;
            if (c2 == null)
                return c1;
            return c1 + (IsAnd ? " " : OrSeparator) + c2;
        }

        protected virtual string OrSeparator
        {
            get { return ", "; }
        }

        /// <summary>
        /// One condition as filter text, or null when the value is empty.
        /// </summary>
        protected abstract string BuildCondition(string op, string value);

        protected static KeyValuePair<string, string> Op(string id, string caption)
        {
            return new KeyValuePair<string, string>(id, caption);
        }
    }
}
