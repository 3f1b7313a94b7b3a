/*
 * Represents one mapping's output as a file in a file target tablespace, and reports the path it
 * will write and whether that means creating or overwriting a file. ChangedOutput checks the
 * output name again, passes the change to the tablespace and raises notifications for the
 * properties that depend on it. ActionImage and ActionText then choose, in this order, an error,
 * an overwrite warning or a plain create.
 */
using System;
using System.IO;

namespace TeldaVan.Core.Jobs
{
    public class FileDataTransferTarget : DataTransferTarget
    {
        FileTargetTablespaceModel _tableSpace;

        public FileDataTransferTarget(DataTransferMapping mapping, FileTargetTablespaceModel tableSpace) : base(mapping)
        {
            this._tableSpace = tableSpace;
        }

        /// <summary>
        /// Set only by CheckErrors, so it stays null until ChangedOutput has run at least once.
        /// </summary>
        string _errorMessage;
        private void CheckErrors()
        {
            // Clearing the old message first means a name that was missing and is later filled no
            // longer shows as an error; a null or empty output name is the only error detected.
            _errorMessage = null;
            if (String.IsNullOrEmpty(Mapping.OutputName))
            {
                _errorMessage = "Output name not defined";
                return;
            }
        }

        public override void ChangedOutput()
        {
            CheckErrors();
            _tableSpace.ChangedOutput();
            NotifyChanged("IsFixedTarget");
            NotifyChanged("ActionImage");
            NotifyChanged("ActionText");
        }

        
        
        public override bool IsFixedTarget
        {
            get { return false; }
        }

        public string OutputPath
        {
            // The tablespace builds the path; when its output method is not a fixed file, this is
            // the "${fileTarget}" script variable rather than a real path.
            get { return _tableSpace.GetOutputFileName(Mapping.OutputName); }
        }

        public bool OutputExists
        {
            // Checks the disk on every read, so the text and image pick up files created after the
            // mapping was set up.
            get { return File.Exists(OutputPath); }
        }

        public override string ActionImage
        {
            get {
                if (_errorMessage != null)
                    return "/Images/errorsmall.png";
                if (OutputExists)
                    return "/Images/warningsmall.png";
                return "/Images/exportsmall.png";
            }
        }

        public override string ActionText
        {
            get {
                if (_errorMessage != null)
                    return _errorMessage;
                if (OutputExists)
                    return "Overwrite file " + OutputPath;
                return "Create file " + OutputPath;
            }
        }
    }
}
