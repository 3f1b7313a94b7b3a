/*
 * Shows a file in the registered handler whose Target matches this command's Target. Handlers
 * register through the static methods and are held by weak references, so registering does not
 * keep them alive.
 */
using DbShell.Common;
using DbShell.Core.Utility;
using DbShell.Driver.Common.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaVan.Core.DbShellApi
{
    public class ShowTextDocument: RunnableBase
    {
        /// <summary>
        /// Shared by all instances and guarded by locking on the list itself; dead references are
        /// pruned on every access.
        /// </summary>
        static List<WeakReference> _handlers = new List<WeakReference>();

        [XamlProperty]
        public string File { get; set; }

        [XamlProperty]
        public string Target { get; set; }

        protected override void DoRun(IShellContext context)
        {
            string tgt = context.Replace(Target);
            IShowTextDocumentHandler tgthandler;
            lock (_handlers) {
                _handlers.RemoveAll(x => !x.IsAlive);
                // Picks the first live handler whose Target equals the expanded Target. With no
                // match the command does nothing.
                tgthandler = _handlers.Select(x => x.Target).Where(x=>x!=null).Cast<IShowTextDocumentHandler>().FirstOrDefault(x => x.Target == tgt);
            }

            if (tgthandler == null) {
                return;
            }

            // The file path is expanded and the handler called outside the lock.
            tgthandler.ShowDocument(context.Replace(File));
        }

        public static void RegisterHandler(IShowTextDocumentHandler handler)
        {
            lock (_handlers) {
                _handlers.RemoveAll(x => !x.IsAlive);
                _handlers.Add(new WeakReference(handler));
            }
        }

        public static void UnregisterHandler(IShowTextDocumentHandler handler)
        {
            lock (_handlers) {
                _handlers.RemoveAll(x => !x.IsAlive);
                // Compares by reference, so every entry for that handler is removed, including
                // duplicates from repeated registration.
                _handlers.RemoveAll(x => x.Target == handler);
            }
        }
    }
}
