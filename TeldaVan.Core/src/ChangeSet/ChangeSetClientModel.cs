/*
 * Shares one change set among several clients, each with its own compiled model, and tells them
 * when the change set changes. AttachClient leaves a client's compiled slot null until Recompile
 * builds a new compiled model from column infos and database structure. Item recompiles and
 * removals go to every compiled model that is not null. DispatchChanged calls ApplyChangeSet on
 * each attached client. Between BeginUpdate and EndUpdate it only records that a change happened,
 * and the outermost EndUpdate then sends one dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaVan.Core.AppObjects;
using TeldaVan.Core.GridView;
using TeldaVan.Core.Interfaces;
using TeldaVan.Core.Utility;
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.ChangeSet;
using DbShell.Driver.Common.Structure;
using TeldaVan.Core.MainWindow;
using DbShell.Driver.Common.CommonDataLayer;
using DbShell.Driver.Common.Utility;

namespace TeldaVan.Core.ChangeSet
{
    public class ChangeSetClientModel
    {
        private IChangeSetClient _primaryClient;
        /// <summary>
        /// Nesting depth of BeginUpdate calls; dispatch is deferred while this is above zero.
        /// </summary>
        int _freezeCount;
        /// <summary>
        /// Set when DispatchChanged is called while frozen, so that the final EndUpdate knows it
        /// must dispatch.
        /// </summary>
        bool _updatedWhenFrozen;

        public ChangeSetModel ChangeSet = new ChangeSetModel();
        public Dictionary<IChangeSetClient, ChangeSetCompiledModel> CompiledModels = new Dictionary<IChangeSetClient, ChangeSetCompiledModel>();

        public ChangeSetClientModel()
        {
        }

        public IChangeSetClient PrimaryClient
        {
            get { return _primaryClient; }
        }

        public void AttachClient(IChangeSetClient client, bool isPrimary)
        {
            // Overwrites any existing compiled model with null, so reattaching a client drops its
            // compiled state until Recompile runs.
            CompiledModels[client] = null;
            if (isPrimary)
                _primaryClient = client;
        }

        public void DetachClient(IChangeSetClient client)
        {
            CompiledModels.Remove(client);
            // Detaching the primary client leaves no primary; detaching any other client keeps the
            // current primary.
            if (client == _primaryClient)
                _primaryClient = null;
        }

        public void Recompile(IChangeSetClient client, List<CdlDataColumnInfo> columnInfos, DatabaseInfo db, IDatabaseFactory factory)
        {
            // A new compiled model replaces the old one rather than updating it; this also adds a
            // client that was never attached.
            CompiledModels[client] = new ChangeSetCompiledModel(this);
            CompiledModels[client].Recompile(columnInfos, db, factory);
        }

        public ChangeSetCompiledModel GetCompiledModel(IChangeSetClient client)
        {
            ChangeSetCompiledModel result;
            if (CompiledModels.TryGetValue(client, out result))
                return result;
            return null;
        }

        public void DispatchChanged()
        {
            if (_freezeCount > 0)
            {
                _updatedWhenFrozen = true;
                return;
            }

            // The keys include clients whose compiled model is still null, so they are notified as
            // well.
            foreach (IChangeSetClient cl in CompiledModels.Keys)
                cl.ApplyChangeSet();
        }

        public void DispatchBeforeSave()
        {
            foreach (IChangeSetClient cl in CompiledModels.Keys)
                cl.BeforeSaveChangeSet();
        }

        public void Clear()
        {
            // Assigns a new model instead of emptying the old one, so code still holding the
            // previous ChangeSet reference keeps seeing its items.
            ChangeSet = new ChangeSetModel();
            foreach (ChangeSetCompiledModel m in CompiledModels.Values)
                if (m != null) m.Clear();
        }

        public bool HasChanges()
        {
            return ChangeSet.HasChanges();
        }

        public void ClearCompiled(IChangeSetClient client)
        {
            CompiledModels[client] = null;
        }

        public void BeginUpdate()
        {
            if (_freezeCount == 0)
            {
                // Reset only on the outermost BeginUpdate, so nested calls keep a flag that is
                // already pending.
                _updatedWhenFrozen = false;
            }
            _freezeCount++;
        }

        public void EndUpdate()
        {
            _freezeCount--;
            // Example: Begin, Begin, DispatchChanged, End leaves the count at 1 with no dispatch;
            // the next End reaches 0 and dispatches once.
            if (_updatedWhenFrozen && _freezeCount == 0)
            {
                DispatchChanged();
                _updatedWhenFrozen = false;
            }
        }

        public bool HasInserts(NameWithSchema tableName)
        { 
            return ChangeSet.Inserts.Any(x=>x.TargetTable == tableName);
        }

        public void RecompileItem(ChangeSetDeleteItem item)
        {
            foreach (ChangeSetCompiledModel m in CompiledModels.Values)
                if (m != null) m.RecompileItem(item);
        }

        public void RecompileItem(ChangeSetUpdateItem item)
        {
            foreach (ChangeSetCompiledModel m in CompiledModels.Values)
                if (m != null) m.RecompileItem(item);
        }

        public void RemoveItem(ChangeSetUpdateItem item)
        {
            // Removed from the change set first, then from every compiled model, so the compiled
            // models stay in step with the change set.
            ChangeSet.Updates.Remove(item);
            foreach (ChangeSetCompiledModel m in CompiledModels.Values)
                if (m != null) m.RemoveItem(item);
        }

        public void RemoveItem(ChangeSetDeleteItem item)
        {
            ChangeSet.Deletes.Remove(item);
            foreach (ChangeSetCompiledModel m in CompiledModels.Values)
                if (m != null) m.RemoveItem(item);
        }

        public class KeyItem
        {
            public string Name;
            public int Index = -1;
        }
    }
}
