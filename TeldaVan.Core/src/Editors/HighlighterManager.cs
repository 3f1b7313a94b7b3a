/*
 * Applies syntax highlighting definitions to text editors and keeps them applied. It holds a list
 * of editors, each through a weak reference, with the syntax name each one should use. Register
 * records an editor and applies its definition once the WPF dispatcher is idle. SetSyntax takes
 * definitions from a per-syntax cache, or builds them from the XSHD text that the module
 * highlighters supply. ChangedDefinitions empties that cache and reapplies definitions to every
 * editor still alive.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using TeldaVan.Core.DbShellApi;
using TeldaVan.Core.Project;

namespace TeldaVan.Core.Editors
{
    /// <summary>
    /// Highlighter
    /// </summary>
    public class HighlighterManager
    {
        /// <summary>
        /// Log
        /// </summary>
        static readonly log4net.ILog _log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Item
        /// </summary>
        public class Item
        {
            /// <summary>
            /// Weak TextEditor reference 
            /// </summary>
            public WeakReference<TextEditor> EditorRef;
            /// <summary>
            /// Editor
            /// </summary>
            public TextEditor Editor
            {
                get
                {
                    TextEditor e;
                    // Returns null once the editor has been garbage collected, and SetSyntax does
                    // nothing for a null editor.
                    if (EditorRef.TryGetTarget(out e)) {
                        return e;
                    }
                    return null;
                }
            }
            /// <summary>
            /// Syntax
            /// </summary>
            public string Syntax;
        }


        /// <summary>
        /// Items
        /// </summary>
        public List<Item> Items = new List<Item>();
        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            // Only the registrations are dropped, and cached definitions stay until
            // ChangedDefinitions runs.
            Items.Clear();
        }

        /// <summary>
        /// Add
        /// </summary>
        public void Register(TextEditor editor,string syntax)
        {
            // Keeps one entry per editor, so the editor's new syntax replaces the old one, and
            // also prunes entries whose editors were collected.
            Items.RemoveAll(i => i.Editor == editor || i.Editor == null);
            Items.Add(new Item()
            {
                EditorRef = new WeakReference<TextEditor>(editor),
                Syntax=syntax
            });

            // The definition is applied later, when the dispatcher is idle, not during this call.
            // Until then the closure holds a strong reference to the editor.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                 {
                     SetSyntax(editor, syntax);

                 }));
            
        }

        /// <summary>
        /// Load syntax
        /// </summary>
        IHighlightingDefinition LoadDefinition(string syntax)
        {
            // The first highlighter whose FileType equals the syntax is used, and null is returned
            // if none matches.
            var item = ModuleManager.Instance.Highlighters.FirstOrDefault(h => h.FileType == syntax);
            if (item == null)
            {
                return null;
            }

            using (var sr=new StringReader(item.LoadDefinition()))
            {
                using(var xml= XmlReader.Create(sr))
                {
                    // HighlightingManager.Instance resolves references to other named definitions
                    // inside the XSHD text.
                    return HighlightingLoader.Load(xml, HighlightingManager.Instance);
                }
            }
        }

        /// <summary>
        /// Cache
        /// </summary>
        Dictionary<string, IHighlightingDefinition> _highlighterCache = new Dictionary<string, IHighlightingDefinition>();

        /// <summary>
        /// Set syntax
        /// </summary>
        void SetSyntax(TextEditor editor,string syntax)
        {
            if (editor == null)
            {
                return;
            }
            // A null definition is cached too, so a syntax with no match is not looked up again
            // until the cache is cleared.
            if (!_highlighterCache.ContainsKey(syntax))
            {
                try
                {
                    var definition= LoadDefinition(syntax);
                    _highlighterCache[syntax] = definition;
                }
                catch (Exception ex)
                {
                    // Nothing is cached on failure, so the next call for this syntax tries to load
                    // it again. The editor keeps its current highlighting.
                    _log.ErrorFormat("DBSH-00000 Error loading highlighter " + syntax, ex);
                    return;
                }
                
            }

            editor.SyntaxHighlighting = _highlighterCache[syntax];
        }
        public static HighlighterManager Instance = new HighlighterManager();
        /// <summary>
        /// Changed
        /// </summary>
        public void ChangedDefinitions()
        {
            // Clearing the cache makes every definition be rebuilt from the current highlighters.
            _highlighterCache.Clear();
            Items.RemoveAll(i => i.Editor==null);
           
            foreach (var item in Items)
            {
                var e = item.Editor;
                
                // Applied synchronously here, unlike in Register. An editor collected since
                // pruning comes back null and is skipped.
                SetSyntax(e,item.Syntax);
            }
            
           
           
        } 
    }
}
