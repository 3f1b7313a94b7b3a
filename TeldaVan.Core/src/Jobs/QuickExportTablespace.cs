/*
 * File-target tablespace that exports each table through a quick export template. The format
 * selected in its QuickExportSettings supplies the file extension, dialog filter and summary. For
 * each mapping it builds a Batch that stores the mapped data and the output file name in variables
 * and then runs the template's own commands.
 */
using System;
using DbShell.Common;
using DbShell.Core;
using DbShell.Driver.Common.Structure;
using System.ComponentModel;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.DbShellApi;

namespace TeldaVan.Core.Jobs
{
    public class QuickExportTablespace : FileTargetTablespaceModel
    {
        public QuickExportSettings _settings;

        public QuickExportTablespace(DataTransferStep dataTransfer)
            :base(dataTransfer)
        {
            _settings = new QuickExportSettings(this);
        }

        public override object Settings
        {
            get { return _settings; }
        }

        public override string ShortSummary
        {
            // Empty when no format is selected.
            get { return _settings.SelectedFormat != null ? _settings.SelectedFormat.DisplayName : ""; }
        }

        public override string TypeName
        {
            get { return "QuickExportTemplate"; }
        }

        public override string ToString()
        {
            return "Quick export template";
        }

        /// <summary>
        /// Null when no template is selected; DialogFilter is then null too.
        /// </summary>
        public override string Extension
        {
            get
            {
                if (_settings.SelectedFormat != null) return _settings.SelectedFormat.Extension;
                return null;
            }
        }

        public override string DialogFilter
        {
            get
            {
                if (Extension == null) return null;
                // For example, extension "csv" gives "CSV files (*.csv)|*.csv".
                return string.Format("{0} files (*.{1})|*.{1}", Extension.ToUpper(), Extension);
            }
        }

        public override DbShell.Common.IRunnable CreateDbShelTargetCopy(ITabularDataSource source, DataTransferMapping map, TeldaVan.Core.Jobs.JobErrorList errors)
        {
            // Without a format, an error is recorded in the list and null is returned.
            if (_settings.SelectedFormat == null)
            {
                errors.Add("Quick export template: not selected output");
                return null;
            }
            Batch cmd = new Batch();
            // The template's commands are added after these two SetVariable commands, so the
            // variables "data" and "file" are set first.
            cmd.Commands.Add(new SetVariable() { Name = "data", Value = new ColumnMapper() { Source = source, ColumnMap = map.CreateColummnMap() } });
            cmd.Commands.Add(new SetVariable() { Name = "file", Value = this.GetOutputFileName(map.OutputName) });
            // The format's command objects are added to the batch as they are, without being
            // copied.
            foreach (var item in _settings.SelectedFormat.Commands)
            {
                cmd.Commands.Add(item);
            }
            return cmd;
        }

        public override string InfoText
        {
            get
            {
                return "Format defined as quick export template. Exports one table/view into one file. No configurable properties.";
            }
        }

    }

}
