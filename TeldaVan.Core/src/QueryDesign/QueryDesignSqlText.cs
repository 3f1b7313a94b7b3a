/*
 * Gathers the pieces of a generated SQL script into three ordered lists, each entry rendered
 * through the designer's GenerateScript. ToString joins them: prolog batches separated by GO
 * lines, then variable initialisations, then body statements, each terminated with a semicolon and
 * newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DbShell.Driver.Common.AbstractDb;

namespace TeldaVan.Core.QueryDesign
{
	public class QueryDesignSqlText
	{
        public QueryDesignViewModel Designer { get; private set; }
        public List<string> Prolog = new List<string>();
        public List<string> InitVars = new List<string>();
        public List<string> Body = new List<string>();

        public QueryDesignSqlText(QueryDesignViewModel designer)
        {
            Designer = designer;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // For example, Prolog ["A","B"], no InitVars and Body ["X"] yield
            // "A\nGO\nB\nGO\nX;\n". The trailing GO below closes the last prolog batch.
            foreach (var p in Prolog)
            {
                if (sb.Length > 0)
                    sb.Append("\n" + "GO" + "\n");
                sb.Append(p);
            }

            if (sb.Length > 0)
                sb.Append("\n"+"GO"+"\n");

            foreach (var p in InitVars)
            {
                sb.Append(p);
                sb.Append(";\n");
            }

            foreach (var p in Body)
            {
                sb.Append(p);
                sb.Append(";\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each Add call renders the delegate once and stores the resulting text, so later changes
        /// to the designer do not alter entries already added.
        /// </summary>
        public void AddProlog(Action<ISqlDumper> func)
        {
            Prolog.Add(Designer.GenerateScript(func));
        }

        public void AddInitVars(Action<ISqlDumper> func)
        {
            InitVars.Add(Designer.GenerateScript(func));
        }

        public void AddBody(Action<ISqlDumper> func)
        {
            Body.Add(Designer.GenerateScript(func));
        }

	}
}
