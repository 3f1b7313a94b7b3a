using TeldaVan.Core.Interfaces;

namespace TeldaVan.Core.AppObjects
{
    /// <summary>
    /// AppObject used for computed columns
    /// </summary>
    public class ColumnRefAppObject : AppObject
    {
        /// <summary>
        /// Name of the column
        /// </summary>
        public string ColumnName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the column</param>
        public ColumnRefAppObject(string name)
        {
            ColumnName = name;
        }

        /// <summary>
        /// The column name is shown as is, without table or schema.
        /// </summary>
        public override string DisplayName => ColumnName;

        public override string Image => "/Images/columnsmall.png";
    }
}
