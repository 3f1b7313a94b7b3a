/*
 * Defines what every database connection offers: dumpers, freshly opened connections, a factory,
 * analysis requests, structure and a provider string, while GenerateScript renders a dumper
 * callback into text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Structure;

namespace TeldaVan.Core.Project
{
    public abstract class DatabaseConnectionBase: IDisposable
    {
        public virtual void Dispose()
        {

        }
        
        public abstract ISqlDumper CreateDumper(TextWriter tw, SqlFormatProperties props=null);
        public abstract System.Data.Common.DbConnection OpenConnection();

        public abstract IDatabaseFactory DatabaseFactory { get; }
        public abstract Task RequestAnalysis(bool requireFull = false);
        public abstract DatabaseInfo Structure { get; }
        public abstract string ProviderString { get; }

        public virtual LinkedDatabaseInfo LinkedInfo
        {
            get { return null; }
        }

        /// <summary>
        /// Returns only the text; CreateDumper gets no props here, so the implementation's defaults
        /// apply.
        /// </summary>
        public string GenerateScript(Action<ISqlDumper> func)
        {
            var tw = new StringWriter();
            var dmp = CreateDumper(tw);
            func(dmp);
            return tw.ToString();
        }
    }
}
