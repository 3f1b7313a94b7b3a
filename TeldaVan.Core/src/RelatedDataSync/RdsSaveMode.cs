/*
 * Save targets: an RDS file, stored procedure, or SQL file.
 */
namespace TeldaVan.Core.RelatedDataSync
{
	public enum RdsSaveMode
	{
		RdsFile,StoredProcedure,SqlFile
	}
}
