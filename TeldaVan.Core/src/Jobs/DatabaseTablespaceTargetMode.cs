namespace TeldaVan.Core.Jobs
{
	/// <summary>
	/// How a database target table is prepared.
	/// </summary>
	public enum DatabaseTablespaceTargetMode
	{
		/// <summary>
		/// depending on target state, create or fill table
		/// </summary>
		Auto,

		/// <summary>
		/// drop (or not) and create table named like target
		/// </summary>
		CreateTable,


		/// <summary>
		/// insert data into table like target
		/// </summary>
		FillTable
	}
}
