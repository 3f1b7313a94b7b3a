/*
 * Holds the chosen quick export format for a QuickExportTablespace. It lists the formats the
 * ModuleManager provides and tells the parent tablespace when the choice changes.
 */
using System.Collections.Generic;
using System.Linq;
using DbShell.Common;
using DbShell.Core;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using System.Runtime.CompilerServices;

namespace TeldaVan.Core.Jobs
{
    public class QuickExportSettings : ViewModelBase
    {
        SaveTableFormat _selectedFormat;
        QuickExportTablespace _parent;

        public List<SaveTableFormat> Templates { get { return ModuleManager.Instance.SaveTableFormats; } }
        public SaveTableFormat SelectedFormat
        {
            get { return _selectedFormat; }
            set
            {
                _selectedFormat = value;
                if (_parent != null) _parent.ChangedOutput();
            }
        }

        public QuickExportSettings(QuickExportTablespace parent)
        {
            // The first available format is chosen by default, or null if there are none. It is
            // set through the field, so the parent is not notified during construction.
            _selectedFormat = Templates.FirstOrDefault();
            _parent = parent;
        }
    }
}
