/*
 * Target side that adds a mapping's output as a section of its file tablespace's single output
 * file; it supplies only the image and text describing that action.
 */
using DbShell.Driver.Common.Structure;
using DbShell.Common;
using DbShell.Core;
using DbShell.Driver.Common.Utility;
using TeldaVan.Core.Utility;
using DbShell.RelatedDataSync;

namespace TeldaVan.Core.Jobs
{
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

        /// <summary>
        /// Example: output name Orders and single file out.xlsx give "Add section Orders to file
        /// out.xlsx".
        /// </summary>
        public override string ActionText
        {
            get { return $"Add section {Mapping.OutputName} to file {_tableSpace.SingleOutputFile}"; }
        }
    }


}
