/*
 * Base for generators bound to application objects, which decide through a Condition expression
 * whether they apply to a given object.
 */
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.Project;
using TeldaVan.Core.Utility;
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.RazorModels;
using DbShell.Core.Utility;
using DbShell.Driver.Common;
using DbShell.Driver.Common.AbstractDb;
using System;
using System.Windows.Markup;

namespace TeldaVan.Core.DbShellApi.Utility
{
    public abstract class AppObjectGeneratorBase : TemplateHolderBase, TeldaVan.Core.DbShellApi.Utility.IAddonHolder
    {
        /// <summary>
        /// Exposes obj as AppObject and an IsInstanceOf(typeName) function to the context, then
        /// evaluates Condition. Only a boolean true counts, so null, false or non-bool results
        /// return false. Both variables stay set on the context afterwards.
        /// </summary>
        public bool SuitableFor(AppObject obj, IShellContext context)
        {
            context.SetVariable("AppObject", obj);
            context.SetVariable("IsInstanceOf", new Func<string, bool>(type => Type.GetType(type).IsInstanceOfType(obj)));
            bool? cnd = context.Evaluate(this.Condition) as bool?;
            return (cnd == true);
        }

        public string Condition { get; set; }
        public string DisplayName { get; set; }
        public string AddonId { get; set; }

    }
}
