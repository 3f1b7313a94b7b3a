/*
 * A job step that runs a free-form DbShell script. The script text lives in a TextDocument, the
 * connection comes from a DatabaseChooserModel, and edits to either mark the job modified.
 * GenerateDbShell parses the text into one command inside a Batch on that connection. The XML
 * methods save the chooser's properties, with the script as a separate "DbShell" child element.
 */
using DbShell.Driver.Common.Utility;
using ICSharpCode.AvalonEdit.Document;
using System;
using System.Xml;
using DbShell.Core.Utility;
using DbShell.Core;
using DbShell.Common;
using TeldaVan.Core.DialogModels;
namespace TeldaVan.Core.Jobs
{
    public class DbShellStep : JobStep
    {
        public TextDocument Document { get; private set; }

        [XmlSubElem("Database")]
        public DatabaseChooserModel DatabaseModel { get; private set; }

        public DbShellStep(JobViewModel job)
            : base(job)
        {
            DatabaseModel = new DatabaseChooserModel();
            DatabaseModel.DatabaseChanged += new Action(DatabaseModel_DatabaseChanged);
            Document = new TextDocument();
            Document.TextChanged += new EventHandler(Document_TextChanged);
        }

        void DatabaseModel_DatabaseChanged()
        {
            Job.Modify();
        }

        void Document_TextChanged(object sender, EventArgs e)
        {
            Job.Modify();
        }

        /// <summary>
        /// The whole script must load as a single IRunnable. A load error, or a loaded object of
        /// another type, is rethrown as a plain Exception carrying the code prefix and the original
        /// message only, without the original as inner exception.
        /// </summary>
        public override DbShell.Common.IRunnable GenerateDbShell(JobErrorList errors, bool generateUsageStats)
        {
            Batch batch = new Batch();
            batch.Connection = DatabaseModel.GetDbShellConnection();
            try
            {
                IRunnable cmd = (IRunnable)DbShell.Core.Runtime.ShellLoader.LoadString(Document.Text);
                batch.Commands.Add(cmd);
            }
            catch (Exception e)
            {
                throw new Exception("DBSH-00172 Error loading DbShell step: " + e.Message);
            }
            return batch;
        }

        public override string GetDefaultName()
        {
            return "DbShell";
        }

        /// <summary>
        /// Writes base data first, then the marked properties (the chooser goes under "Database"),
        /// then the script text. LoadFromXml reads them in the same order.
        /// </summary>
        public override void SaveToXml(XmlElement xml)
        {
            base.SaveToXml(xml);
            XmlTool.SavePropertiesCore(this, xml);
            XmlTool.AddChild(xml, "DbShell").InnerText = Document.Text;
        }

        public override string TypeName
        {
            get { return "DbShell"; }
        }

        public override void LoadFromXml(XmlElement xml)
        {
            base.LoadFromXml(xml);
            XmlTool.LoadPropertiesCore(this, xml);
            // A missing "DbShell" element leaves the document text as it was.
            var dbsh = XmlTool.FindElement(xml, "DbShell");
            if (dbsh != null)
                Document.Text = dbsh.InnerText;
        }

        public override string StepImage
        {
            get { return "/Images/jobsmall.png"; }
        }
    }
}
