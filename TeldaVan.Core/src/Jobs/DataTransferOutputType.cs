using System.Linq;

namespace TeldaVan.Core.Jobs
{
	/// <summary>
	/// Source of each output column value in a data transfer.
	/// </summary>
	public enum DataTransferOutputType
	{
		/// <summary>
		/// read value from source row
		/// </summary>
		ColumnValue,

		/// <summary>
		/// write null to target
		/// SQL NULL
		/// </summary>
		Null,

		/// <summary>
		/// write given text to target
		/// </summary>
		FixedText,
	
		/// <summary>
		/// write row number inside output
		/// should be used only in Flat File Jobs
		/// </summary>
		RowNumber,

		/// <summary>
		/// evaluate given expression and set output field value
		/// </summary>
		 PythonExpression,
	}
}
