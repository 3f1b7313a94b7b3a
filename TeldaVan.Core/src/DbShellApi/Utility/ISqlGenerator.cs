/*
 * SQL generator contract: SuitableFor tests an app object in context, GenerateSql writes into a
 * dumper.
 */
using System;

namespace TeldaVan.Core.DbShellApi.Utility
{
	public interface ISqlGenerator
	{
		void GenerateSql(DbShell.Driver.Common.AbstractDb.ISqlDumper dmp, AppObjects.AppObject obj, DbShell.Common.IShellContext context);
		bool SuitableFor(AppObjects.AppObject obj, DbShell.Common.IShellContext context);
		String DisplayName { get; }
	}
}
