/*
 * Provides SQL generators for named predefined templates that app objects offer, caching one
 * instance per object type and template name. GenerateSql asks the object to write the named
 * template into the dumper, and SuitableFor checks that the object lists that name.
 */
using System;
using System.Collections.Generic;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.AppObjects;
using DbShell.Common;
using TeldaVan.Core.DbShellApi.Utility;

namespace TeldaVan.Core.Utility
{
    public partial class PredefinedSqlGenerator : ISqlGenerator
    {
        private static Dictionary<string, PredefinedSqlGenerator> _generators = new Dictionary<string, PredefinedSqlGenerator>();
        public static PredefinedSqlGenerator GetGenerator(Type objectType, string name)
        {
            // The type only separates cache entries: generators with the same name under different
            // types act the same but are distinct instances, while repeated calls with the same
            // pair return the same instance.
            string key = objectType.FullName + "|" + name;
            if (!_generators.ContainsKey(key))
                _generators[key] = new PredefinedSqlGenerator() { _name = name };
            return _generators[key];
        }

        private string _name;
        public void GenerateSql(ISqlDumper dmp, AppObject obj, IShellContext context)
        {
            obj.GeneratePredefinedSqlTemplate(_name, dmp);
        }

        /// <summary>
        /// Suitable for the objects that offer this predefined template.
        /// </summary>
        public bool SuitableFor(AppObject obj, IShellContext context)
        {
            var templates = new HashSet<string>();
            obj.GetPredefinedSqlTemplates(templates);
            return templates.Contains(_name);
        }

        public string DisplayName
        {
            get { return _name; }
        }
    }
}
