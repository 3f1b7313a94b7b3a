/*
 * Serves as the base for list tool panes over app objects. Collection holds all items, and
 * ViewCollection holds only those that pass the current search text; the tree root displays
 * ViewCollection. Searching re-filters the existing view, while changes to Collection are pushed
 * into the view as they happen. Messages about structure loading, connection switches and analysis
 * state only refresh the headers, which re-raises change notifications for the header, loading,
 * updating and error properties computed from the current connection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TeldaVan.Core.Messages;
using TeldaVan.Core.TreeModel;
using TeldaVan.Core.Utility;
using GalaSoft.MvvmLight.Messaging;
using DbShell.Driver.Common.AbstractDb;
using TeldaVan.Core.Project;
using TeldaVan.Core.AppObjects;

namespace TeldaVan.Core.ListModels
{
    public abstract class ListToolViewModelBase<T> : TeldaVan.Core.ContentModels.ToolViewModel
        where T: AppObject
    {
        public TreeNodeBase Root { get; private set; }

        /// <summary>
        /// While loading, only the plural text is shown; afterwards the visible count is appended,
        /// so a pane with 12 items passing the filter shows "Items (12)".
        /// </summary>
        public override string HeaderText => IsLoading ? PluralText : $"{PluralText} ({ViewCollection.Count})";
        
        public ObservableCollection<T> Collection { get; private set; }
        public ObservableSortedList<T> ViewCollection { get; private set; }
        public abstract string PluralText { get; }

        public string SearchText { get; set; }

        public ListToolViewModelBase()
        {
            Collection = new ObservableCollection<T>();
            ViewCollection = new ObservableSortedList<T>();

            Collection.CollectionChanged += Collection_CollectionChanged;
            SearchCommand = new RelayCommand(p => FilterCollection(p.ToString()));
            Messenger.Default.Register<CurrentStructureLoaded>(this, HandleStructureLoaded);
            Messenger.Default.Register<ConnectionSwitch>(this, HandleConnectionSwicth);
            Messenger.Default.Register<DatabaseAnalysisStateChanged>(this, HandleAnalysisStateChanged);
            // The root node is built over ViewCollection, so the tree shows filtered items only.
            Root = new ViewCollectionNode<T>(ViewCollection, this);
        }

        private void HandleAnalysisStateChanged(DatabaseAnalysisStateChanged obj)
        {
            RefreshHeaders();
        }

        public virtual bool ShowDatabaseNameInHeader => false;

        public override string LongHeaderText
        {
            get
            {
                string ret = HeaderText;
                // Subclasses opt in through ShowDatabaseNameInHeader, and the suffix is added only
                // while a connection is current.
                if (ShowDatabaseNameInHeader && DatabaseConnection.Current != null)
                {
                    ret += " - " + DatabaseConnection.CurrentItem.UserFriendlyName;
                }
                return ret;
            }
        }

        void FilterCollection(string text)
        {
            SearchText = text;
            AdjustViewCollection();
        }

        void AdjustViewCollection()
        {
            // Iterates over a snapshot because removing from ViewCollection while enumerating it
            // would break the enumeration. Removal runs first, then accepted items that are
            // missing are added, and the Contains check prevents duplicates.
            foreach (var it in ViewCollection.ToList())
            {
                if (!Accept(it))
                {
                    ViewCollection.Remove(it);
                }
            }
            foreach (var it in Collection)
            {
                if (Accept(it) && !ViewCollection.Contains(it))
                {
                    ViewCollection.Add(it);
                }
            }
            RefreshHeaders();
        }

        void Collection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Reset are mirrored into ViewCollection; other actions leave the view as
            // it is and only refresh the headers. Reset rebuilds the view from the whole
            // Collection.
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    foreach (var it in e.NewItems)
                    {
                        if (Accept((T)it))
                        {
                            ViewCollection.Add((T)it);
                        }
                    }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    ViewCollection.Clear();
                    foreach (var it in Collection)
                    {
                        if (Accept(it))
                        {
                            ViewCollection.Add(it);
                        }
                    }
                    break;
            }
            RefreshHeaders();
        }

        bool Accept(T item)
        {
            // Empty or whitespace search text accepts every item; otherwise the item's quick
            // search decides.
            return string.IsNullOrWhiteSpace(this.SearchText) || item.QuickSearchTest(this.SearchText, true);
        }

        public bool IsLoading
        {
            get
            {
                // The list is loading when it needs an analysis phase and the current connection's
                // analysed data has none of that phase's bits in LoadedPhases. With no phase, no
                // connection or no analysed data, the list is not loading.
                var ph = this.AnalysePhase;
                if (ph == DatabaseAnalysePhase.None)
                    return false;
                if (DatabaseConnection.Current == null)
                    return false;
                if (DatabaseConnection.Current.Analysed == null)
                    return false;
                return (DatabaseConnection.Current.Analysed.LoadedPhases & ph) == DatabaseAnalysePhase.None;
            }
        }

        public virtual DatabaseAnalysePhase AnalysePhase => DatabaseAnalysePhase.None;

        private void HandleStructureLoaded(CurrentStructureLoaded obj)
        {
            RefreshHeaders();
        }

        private void HandleConnectionSwicth(ConnectionSwitch obj)
        {
            RefreshHeaders();
        }

        void RefreshHeaders()
        {
            NotifyChanged(nameof(IsLoading));
            NotifyChanged(nameof(HeaderText));
            NotifyChanged(nameof(LongHeaderText));
            NotifyChanged(nameof(IsListUpdating));
            NotifyChanged(nameof(IsConnectionError));
        }

        public System.Windows.Input.ICommand SearchCommand { get; private set; }

        public bool IsListUpdating
        {
            get
            {
                var conn = DatabaseConnection.Current;
                if (conn == null) return false;
                if (conn.IsError) return false;

                if (IsLoading) return false;
                // Reports a background update only when the connection has no error and this
                // list's own phase is already loaded, and only in the three analysis states
                // listed.
                return conn.AnalysisState == DatabaseAnalysisState.CachedAndWatingForFirstUpdate ||
                        conn.AnalysisState == DatabaseAnalysisState.FirstFullDownload ||
                        conn.AnalysisState == DatabaseAnalysisState.DownloadingUpdates;
            }
        }
        public bool IsConnectionError => DatabaseConnection.Current?.IsError ?? false;
    }
}
