/*
 * Job step that runs a SQL script against a chosen database. Edits to the script text or to the
 * database choice mark the owning job modified. Generating the step yields a DbShell Script with
 * the current text, connection and configured command timeout. Its XML holds the base step data,
 * the Database sub-element and a "Script" element with the text.
 */
using TeldaVan.Core.DialogModels;
using TeldaVan.Core.Project;
using TeldaVan.Core.Settings;
using DbShell.Core;
using DbShell.Driver.Common.Structure;
using ICSharpCode.AvalonEdit.Document;
using System;
using System.Xml;
using DbShell.Common;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.Jobs
{
    public class SqlScriptStep : JobStep
    {
        public TextDocument Document { get; private set; }

        [XmlSubElem("Database")]
        public DatabaseChooserModel DatabaseModel { get; private set; }

        public SqlScriptStep(JobViewModel job) : base(job)
        {
            DatabaseModel = new DatabaseChooserModel();
            DatabaseModel.DatabaseChanged += DatabaseModel_DatabaseChanged;
            Document = new TextDocument();
            Document.TextChanged += Document_TextChanged;
        }

        void DatabaseModel_DatabaseChanged() { Job.Modify(); }


        void Document_TextChanged(object sender, EventArgs e) { Job.Modify(); }

        public override IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            var script = new Script();
            script.Command = Document.Text;
            script.Connection = DatabaseModel.GetDbShellConnection();
            // Converts the TimeSpan setting to whole seconds, dropping any fraction; for example,
            // 90.5 seconds gives 90.
            script.Timeout = (int)ConnectionSettings.Default.CommandTimeout.TotalSeconds;
            return script;
        }

        public override string GetDefaultName()
        {
            return "SQL script";
        }

        public override void SaveToXml(XmlElement xml)
        {
            base.SaveToXml(xml);
            // After the base step data, saves the attributed properties, which include
            // DatabaseModel as the "Database" sub-element.
            XmlTool.SavePropertiesCore(this, xml);
            xml.AddChild("Script").InnerText = Document.Text;
        }

        public override string TypeName
        {
            get { return "SqlScript"; }
        }

        public override void LoadFromXml(XmlElement xml)
        {
            base.LoadFromXml(xml);
            XmlTool.LoadPropertiesCore(this, xml);
            var scriptXml = xml.FindElement("Script");
            // A missing "Script" element loads as empty text. Setting the text raises TextChanged,
            // which calls Job.Modify, and JobViewModel.LoadFromXml later resets that with
            // Unmodify.
            Document.Text = scriptXml != null ? scriptXml.InnerText : "";
        }

        public override string StepImage
        {
            get { return "/Images/sqlsmall.png"; }
        }
    }

}
