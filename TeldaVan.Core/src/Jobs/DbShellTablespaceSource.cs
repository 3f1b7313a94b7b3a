/*
 * Source side of a mapping on a DbShell tablespace: existence and table structure come from the
 * tablespace's object dictionary under InputName.
 */
using DbShell.Driver.Common.Structure;
using DbShell.Common;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Jobs
{
    public class DbShellTablespaceSource : DataTransferSource
    {
        DbShellTablespaceModel _tablespace;

        public DbShellTablespaceSource(DataTransferMapping mapping,string inputName, DbShellTablespaceModel tablespace) : base(mapping, inputName)
        {
            _tablespace = tablespace;
        }

        public override bool TestExists()
        {
            return _tablespace.GetDbShellObjects().ContainsKey(InputName);
        }

        /// <summary>
        /// An absent name falls back to the base structure; the row format is read with a newly
        /// created shell context.
        /// </summary>
        public override TableInfo TableStructure
        {
            get
            {
                var shobjs = _tablespace.GetDbShellObjects();
                if (shobjs.ContainsKey(InputName))
                    return ((ITabularDataSource)shobjs[InputName]).GetRowFormat(TeldaVanScripting.CreateShellContext());
                return base.TableStructure;
            }
        }
    }
}
