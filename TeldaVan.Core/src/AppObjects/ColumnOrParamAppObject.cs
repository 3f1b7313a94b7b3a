using System;
using TeldaVan.Core.Utility;
using TeldaVan.Core.DbShellApi;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.AppObjects
{
    /// <summary>
    /// Abatract AppObject representing table column or table-valued function parameter
    /// </summary>
	public abstract class ColumnOrParamAppObject : AppObject
	{
        /// <summary>
        /// Associated column of parameter
        /// </summary>
		public abstract ColumnInfo TableColumn { get; }

        /// <summary>
        /// Owner of parameter - table, function, procedure, view etc.
        /// </summary>
        public abstract string OwnerName { get; }
        /// <summary>
        /// True for <c>NOT NULL</c> columns
        /// </summary>
        public abstract bool NotNull { get; }

        /// <summary>
        /// Type name of column/parameter
        /// </summary>
		public abstract string TypeName { get; }
        /// <summary>
        /// String to display for column/parameter length
        /// </summary>
		public abstract string LengthDisplay { get; }
        /// <summary>
        /// 1-based ordinal of column/parameter within owner object.
        /// </summary>
		public abstract int Ordinal { get; }


        /// <summary>
        /// Display the column or parameter - should contain <c>{1}</c> indicator for column name, and otrher labes for optional parts
        /// (custom <see cref="Database"/>/<see cref="Connection"/> object or icon)
        /// </summary>
        public abstract string ColumnOrParamName { get; }

        /// <summary>
        /// Display name: <see cref="ColumnOrParamName"/>
        /// </summary>
        public override string DisplayName => ColumnOrParamName;

        /// <summary>
        /// Test
        /// </summary>
        /// <param name="text">Search text</param>
        /// <param name="allowContent">If true, content marked with <see cref="SearchableAttribute"/> must be also tested</param>
        /// <returns>True if matched</returns>
        public override bool QuickSearchTest(string text, bool allowContent = true)
        {
            // Only the displayed name is searched; allowContent is ignored.
            return QuickSearchTest(text, ColumnOrParamName);
        }

        /// <summary>
        /// Name of owner table
        /// </summary>
        public string TableName => TableColumn?.OwnerTable.Name;

        /// <summary>
        /// Schema of owner table.
        /// </summary>
        public NameWithSchema TableFullName => TableColumn?.OwnerTable.FullName;

        /// <summary>
        /// Text to display the reference to table (defained in <c>FROM</c> part of select (<see cref="ColumnNameItemView.Referrringfrom"/>))
        /// </summary>
        public virtual string ReferenceText => null;
	}
}
