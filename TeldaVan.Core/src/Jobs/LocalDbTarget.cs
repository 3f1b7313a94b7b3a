/*
 * A data transfer target for a new table in a local database. It is shown with the local-db icon
 * and the text "Create local table" plus the output name, and IsFixedTarget is false.
 */
using DbShell.Core;
using DbShell.Driver.Common.Structure;
using DbShell.Common;

namespace TeldaVan.Core.Jobs
{
    public class LocalDbTarget : DataTransferTarget
    {
        public LocalDbTarget(DataTransferMapping mapping) 
            : base(mapping)
        {
        }

        public override bool IsFixedTarget
        {
            get { return false; }
        }

        public override string ActionImage
        {
            get { return "/Images/localdb_small.png"; }
        }

        public override string ActionText
        {
            get { return "Create local table " + OutputName; }
        }
    }
}
