/*
 * Writes the dialog's generated SQL into a file when run, without using the shell context.
 */
using DbShell.Common;
using System.IO;

namespace TeldaVan.Core.DialogModels
{
    public class GenerateSqlRunnable : IRunnable
    {
        private string fileName;
        private GenerateSqlFromDataDialogModel model;

        public GenerateSqlRunnable(GenerateSqlFromDataDialogModel generateSqlFromDataDialogModel, string fileName)
        {
            model = generateSqlFromDataDialogModel;
            this.fileName = fileName;
        }

        public void Run(IShellContext context)
        {
            // StreamWriter creates or overwrites the file, and the using block closes it even if
            // generation throws.
            using (var sw = new StreamWriter(fileName))
            {
                model.GenerateSql(sw, false);
            }
        }
    }
}
