using System.Linq;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Utility.Injecting
{
    /// <summary>
    /// Simple interactive steps behind the Dialog shortcuts, shown through the registered dialog
    /// service.
    /// </summary>
    public class Wizard
    {
        public enum DialogButtons
        {
            YesNo
        }

        public enum DialogButtonOption
        {
            Yes, No
        }

        public static readonly Wizard Instance = new Wizard();

        /// <summary>
        /// Waits for the user's answer; caption is the purpose of the question, such as "Confirm".
        /// </summary>
        public DialogButtonOption WaitDialog(string text, string caption, DialogButtons buttons)
        {
            return global::TeldaVan.Core.Injecting.Dialog.Confirm(text) ? DialogButtonOption.Yes : DialogButtonOption.No;
        }

        /// <summary>
        /// Lets the user pick one of the current connection's replacement variables, or type one.
        /// When replacement is the value of a variable, that variable is offered first. Null when
        /// cancelled.
        /// </summary>
        public string SelectVariable(string replacement)
        {
            var conn = DatabaseConnection.Current;
            var variables = conn != null ? conn.Item.CascadeReplacements() : new System.Collections.Generic.Dictionary<string, string>();
            string preferred = variables.Where(x => replacement != null && x.Value == replacement).Select(x => x.Key).FirstOrDefault();
            return global::TeldaVan.Core.Injecting.Dialog.InputBoxWithCombo("Choose variable", variables.Keys.ToList(), preferred ?? replacement);
        }

        public string InputBox(string message, string caption, string defaultValue)
        {
            return global::TeldaVan.Core.Injecting.Dialog.InputBox(message, defaultValue);
        }
    }
}
