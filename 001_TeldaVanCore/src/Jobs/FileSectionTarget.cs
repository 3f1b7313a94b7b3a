using DbShell.Driver.Common.Structure;
using DbShell.Common;
using DbShell.Core;
using DbShell.Driver.Common.Base;
using DbShell.Driver.Common.RowDataExtractor;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.Emitter;
using DbShell.Driver.Common.Emitter.Model;
using DbShell.Driver.Common.Parser;
using DbShell.Driver.Common.Parser.ExprElement;
using DbShell.RelatedDataSync;
using System.Runtime.Caching;

namespace TeldaVan.Core.Jobs
{
    /// <summary>
    /// Target shown when a mapping is written as a section of the tablespace's single output file.
    /// </summary>
    public class FileSectionTarget : DataTransferTarget
    {
        FileTargetTablespaceModel _tableSpace;

        public FileSectionTarget(DataTransferMapping mapping, FileTargetTablespaceModel tableSpace) : base(mapping)
        {
            _tableSpace = tableSpace;


        }

        public override string ActionImage
        {
            get { return "/Images/exportsmall.png"; }
        }

        public override string ActionText
        {
            get { return $"Add section {Mapping.OutputName} to file {_tableSpace.SingleOutputFile}"; }
        }
    }


}
