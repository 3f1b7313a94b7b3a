/*
 * Shows one parameter of a programmable object as a column-like tree item, reading its name and
 * type from the parameter list at a fixed Index each time they are needed.
 */
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.TreeModel;

namespace TeldaVan.Core.AppObjects
{
    public class ParameterAppObject : ColumnOrParamAppObject
    {
        public ProgrammableAppObject Programmable;
        public int Index;

        public ParameterAppObject(ProgrammableAppObject programmable, int index)
        {
            Programmable = programmable;
            Index = index;
        }

        /// <summary>
        /// Parameters have no table column and no length, and always report nullable.
        /// </summary>
        public override ColumnInfo TableColumn
        {
            get { return null; }
        }

        public override string OwnerName
        {
            get { return Programmable.Name; }
        }

        public override bool NotNull
        {
            get { return false; }
        }

        /// <summary>
        /// Looked up on every access, so Index must stay within the parameter list.
        /// </summary>
        public ParameterInfo Parameter
        {
            get { return Programmable.Programmable.Parameters[Index]; }
        }

        public override string TypeName
        {
            get { return Parameter.DataType; }
        }

        public override string LengthDisplay
        {
            get { return null; }
        }

        public override int Ordinal
        {
            get { return Index + 1; }
        }

        public override string ColumnOrParamName
        {
            get { return Parameter.Name; }
        }

        public override string ObjectType
        {
            get { return "Parameter"; }
        }

        public override string GetTreeTitle(TreeManager manager)
        {
            return string.Format("{0} ({1})", ColumnOrParamName, TypeName);            
        }
        
        public override string Image
        {
            get { return "/Images/variablesmall.png"; }
        }
    }
}
