/*
 * A data transfer source that takes a local database table's structure from the structures its
 * LocalDbTablespace has already loaded.
 */
using DbShell.Driver.Common.Utility;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Structure;
using DbShell.Core;
using DbShell.Common;

namespace TeldaVan.Core.Jobs
{
    public class LocalDbSource : DataTransferSource
    {
        LocalDbTablespace _tablespace;

        public LocalDbSource(DataTransferMapping mapping, string inputName, LocalDbTablespace tablespace)
            : base(mapping, inputName)
        {
            _tablespace = tablespace;
        }

        public override DbShell.Driver.Common.Structure.TableInfo TableStructure
        {
            get 
            { 
                // A table whose database has not been loaded yet gets an empty TableInfo with no
                // database rather than null, while TestExists reports it as missing.
                return _tablespace.GetSourceStructure(InputName) ?? new TableInfo((DatabaseInfo)null);
            }
        }

        public override bool TestExists()
        {
            return _tablespace.GetSourceStructure(InputName) != null;
        }
    }
}
