/*
 * Base class for database routines, wrapping a ProgrammableInfo and exposing each of its
 * parameters as a ParameterAppObject child. Those children feed the "Parameters" details widget,
 * the "Parameters" grid rows and the nested "Parameters" tree collection. It also declares the SQL
 * template names that subclasses generate, adds an Execute menu action, and maps a routine to its
 * concrete subclass in FromProgrammable.
 */
using TeldaVan.Core.DetailsView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Widgets.WidgetMiners;
using TeldaVan.Core.Widgets.WidgetModels;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TeldaVan.Core.AppObjects
{
    public abstract class ProgrammableAppObject : AppObject
    {
        public ProgrammableInfo Programmable;

        public ProgrammableAppObject(ProgrammableInfo programmable)
        {
            Programmable = programmable;
        }

        public string Name => Programmable.Name;
        public string Schema => Programmable.Schema;
        public NameWithSchema FullName => Programmable.FullName;
        public int ParameterCount => Programmable.Parameters.Count;
        /// <summary>
        /// By default this is just the parameter count as text, e.g. "2". Subclasses can override
        /// it.
        /// </summary>
        public virtual string ParametersText => Programmable.Parameters.Count().ToString();
        
        public override void GetColumnsOrParams(List<ColumnOrParamAppObject> lst)
        {
            for (int i = 0; i < Programmable.Parameters.Count; i++)
            {
                // Each child receives this object and the parameter's position, not the parameter
                // itself.
                lst.Add(new ParameterAppObject(this, i));
            }           
        }


        public override void GetDetails(DetailWidgetCollection detailCollection, DbShell.Common.IShellContext context, StringBuilder errorsSb, bool multipleObjects)
        {
            base.GetDetails(detailCollection, context, errorsSb, multipleObjects);

            var columns = GetColumnsOrParams();
            // The miner is only told how many parameters there are; the rows are filled later by
            // GetColumnsLikeItems.
            detailCollection.Add(new ColumnsLikeGridWidgetMiner("Parameters", "/Images/variablesmall.png", columns.Count));
        }

        public override void GetColumnsLikeItems(string widget, ColumnsLikeGridWidgetModel model)
        {
            base.GetColumnsLikeItems(widget, model);
            if (widget == "Parameters")
            {
                model.Config.Info1Header = "Data type";
                // The foreach casts every item to ParameterAppObject. This holds for the lists
                // built by GetColumnsOrParams above.
                foreach (ParameterAppObject x in GetColumnsOrParams())
                {
                    model.Collection.Add(new ColumnsLikeGridRow()
                    {
                        MenuObject = x,
                        Image = "/Images/variablesmall.png",
                        Name = x.ColumnOrParamName,
                        Info1 = x.TypeName,
                    });
                }
            }
        }

        public override void GetPredefinedSqlTemplates(HashSet<string> templates)
        {
            base.GetPredefinedSqlTemplates(templates);
            templates.Add("CREATE");
            templates.Add("DROP");
            templates.Add("ALTER");
            templates.Add("RENAME");
            templates.Add("CHANGE SCHEMA");
            // When a subclass turns ExecuteEnabled off, EXECUTE is left out of the offered
            // templates.
            if (ExecuteEnabled) templates.Add("EXECUTE");
        }
        
        public virtual bool ExecuteEnabled => true;

        public override string GetDefaultPredefinedSqlTemplate()
        {
            return "CREATE";
        }

        /// <summary>
        /// The default popup action for routines. With several objects selected, it runs once per
        /// object in sequence.
        /// </summary>
        [PopupMenu("Execute...", MultiMode = MultipleMode.Sequencable, GroupName = "1", Weight = -10, IsDefault = true)]
        public void OpenExecute()
        {
            OpenGeneratedSqlTemplate("EXECUTE");
        }

        public override bool QuickSearchTest(string text, bool allowContent = true)
        {
            // The name is always searched. When allowContent is true, the routine's CREATE SQL is
            // searchable as well.
            return QuickSearchTest(text, new FilterableObjectData
            {
                Name = Name,
                AllowContent = allowContent,
                ContentText = Programmable.CreateSql
            });
        }

        public override string DisplayName => FullName.ToString();

        public static AppObject FromProgrammable(ProgrammableInfo prg)
        {
            if (prg is StoredProcedureInfo)
                return new StoredProcedureAppObject((StoredProcedureInfo)prg);
            if (prg is FunctionInfo)
                return new FunctionAppObject((FunctionInfo)prg);
            // Any routine that is neither a stored procedure nor a function gives null, so callers
            // must check the result.
            return null;
        }

        public override string FavoriteDefaultGroupName => "Procedures & Functions";

        public override DatabaseObjectInfo DatabaseObject => Programmable;

        public override void GetNestedCollections(List<TreeModel.TreeCollection> collections)
        {
            base.GetNestedCollections(collections);
            collections.Add(new TreeModel.TreeCollection(
                "Parameters",
                "/Images/variablesmall.png",
                GetColumnsOrParams
            ));
        }

        public override string TreeIdentifier => FullName.ToString();

        protected static string GetParameterDefaultValue(ParameterInfo par)
        {
            // Case-insensitive substring checks run in order and the first hit wins. "bigint"
            // gives "0", "nvarchar(50)" gives "''", and "datetime" gives the quoted current local
            // time in the sortable "s" format. A null or unmatched type gives "NULL".
            var dataType = par.DataType?.ToLower() ?? "";
            if (dataType.Contains("int")) return "0";
            if (dataType.Contains("float")) return "0";
            if (dataType.Contains("char")) return "''";
            if (dataType.Contains("date")) return $"'{DateTime.Now:s}'";
            if (dataType.Contains("bit")) return "0";
            return "NULL";
        }


    }
}
