/*
 * Base for commands that register themselves when run and execute their child commands only later.
 * The children run either synchronously through RunSync or as a Batch built by CreateBatch.
 */
using DbShell.Common;
using DbShell.Core;
using DbShell.Core.Runtime;
using DbShell.Core.Utility;
using System;
using System.Collections;
using System.Collections.Generic;

namespace TeldaVan.Core.DbShellApi.Utility
{
    public abstract class RunnableWrapper : RunnableContainer
    {

        /// <summary>
        /// Lets a fresh runner execute the wrapper's children by calling back into the wrapper's
        /// RunContainer.
        /// </summary>
        public class RunnableInternalCommand : DbShell.Core.Utility.RunnableBase
        {
            RunnableWrapper _obj;
            IEnumerable _childs;

            public RunnableInternalCommand(RunnableWrapper obj, IEnumerable childs)
            {
                _obj = obj;
                _childs = childs;
            }

            protected override void DoRun(IShellContext context)
            {
                _obj.RunContainer(context);
            }

        }

        protected abstract void MakeRegistrations();

        /// <summary>
        /// Running the wrapper itself never runs its children; it only calls MakeRegistrations.
        /// </summary>
        protected override void DoRun(IShellContext context)
        {
            MakeRegistrations();
        }

        protected virtual string Message
        {
            get { return "Please wait"; }
        }

        /// <summary>
        /// For each item, first adds SetVariable commands from setVariables, then the wrapper's
        /// child commands, repeating the same child objects for every item. No items give an empty
        /// batch.
        /// </summary>
        protected Batch CreateBatch<T>(IEnumerable<T> items, Action<T, Dictionary<string, object>> setVariables)
        {
            Batch res = new Batch();

            foreach (var item in items)
            {
                Dictionary<string, object> vars = new Dictionary<string, object>();
                setVariables(item, vars);

                foreach (var vitem in vars)
                {
                    res.Commands.Add(new DbShell.Core.SetVariable() { Name = vitem.Key, Value = vitem.Value });
                }

                foreach (var child in this.Commands)
                {
                    res.Commands.Add(child);
                }
            }

            return res;
        }

        /// <summary>
        /// Loads the internal command into a new ShellRunner with the project folder as its base,
        /// applies the TeldaVan scripting setup to the runner's context and runs it before
        /// returning.
        /// </summary>
        protected void RunSync(object[] childs)
        {
            ShellRunner runner = new ShellRunner();
            RunnableWrapper.RunnableInternalCommand cmd = new RunnableWrapper.RunnableInternalCommand(this, childs);
            runner.LoadObject(cmd, TeldaVan.Core.Project.DatabaseProject.Instance.ProjectFolder);
            TeldaVan.Core.Utility.TeldaVanScripting.InitializeContext(runner.Context);
            runner.Run();
        }

    }
}
