/*
 * Lets the user choose a schema and a name for an object, starting from a given name or from
 * defaults, and returns them combined as FullName. The schema choices and the default schema come
 * from the current connection's structure. That structure is dereferenced both when the model is
 * created and whenever Schemas is read.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.Messages;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Utility.Injecting;
using DbShell.Driver.Common.Structure;
using GalaSoft.MvvmLight.Messaging;

#endregion

namespace TeldaVan.Core.DialogModels
{
    public class NameWithSchemaDialogModel : ViewModelBase
    {
        public NameWithSchemaDialogModel(NameWithSchema name)
        {
            // Each missing part falls back on its own. A name with only Name set keeps that name
            // and takes the default schema; no name at all gives the default schema and
            // "newtable".
            if (name == null)
            {
                _schema = DatabaseConnection.CurrentStructure.DefaultSchema;
                _name = "newtable";
            }
            else
            {
                _schema = name.Schema ?? DatabaseConnection.CurrentStructure.DefaultSchema;
                _name = name.Name ?? "newtable";
            }
        }

        private string _schema;

        public string Schema
        {
            get
            {
                return _schema;
            }
            set
            {
                _schema = value;
                NotifyChanged(nameof(Schema));
            }
        }

        private string _name;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                NotifyChanged(nameof(Name));
            }

        }

        public List<string> Schemas
        {
            get
            {
                return DatabaseConnection.CurrentStructure.Schemas.Select(x => x.Name).ToList();
            }
        }


        public NameWithSchema FullName
        {
            get
            {
                // A new instance is built on every read from the current field values.
                return new NameWithSchema(_schema, _name);
            }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                NotifyChanged(nameof(Message));
            }
        }
    }
}
