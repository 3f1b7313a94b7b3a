/*
 * Target side of a mapping on a DbShell tablespace, reading table structure from the target object
 * stored under the mapping's OutputName.
 */
using DbShell.Driver.Common.Structure;
using DbShell.Common;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Jobs
{
    public class DbShellTablespaceTarget : DataTransferTarget
    {
        DbShellTablespaceModel _tablespace;
        DataTransferMapping _mapping;

        public DbShellTablespaceTarget(DataTransferMapping mapping, DbShellTablespaceModel tablespace) : base(mapping)
        {
            _mapping = mapping;
            _tablespace = tablespace;
        }

        /// <summary>
        /// An absent name falls back to the base structure; each read uses a newly created shell
        /// context.
        /// </summary>
        public override TableInfo TableStructure
        {
            get
            {
                var shobjs = _tablespace.GetDbShellObjects();
                if (shobjs.ContainsKey(_mapping.OutputName))
                    return ((ITabularDataTarget)shobjs[_mapping.OutputName]).GetRowFormat(TeldaVanScripting.CreateShellContext());
                return base.TableStructure;
            }
        }
    }
}
