// Stand-in for DbShell's related-data-sync lifetime handlers: what happens to target rows that are new, changed or gone from the source.
using DbShell.Driver.Common.AbstractDb;
using DbShell.Driver.Common.Sql;
using DbShell.RelatedDataSync.SqlModel;

namespace DbShell.RelatedDataSync
{
	/// <summary>Default lifetime: inserts new rows and updates changed ones, deletes nothing.</summary>
	public class LifetimeHandlerBase
	{
		protected virtual bool AllowInsert => true;
		protected virtual bool AllowUpdate => true;
		protected virtual bool AllowDelete => false;

		/// <summary>Condition on the target row (table alias given) that it is a live row, null when all rows are live.</summary>
		internal virtual string GetLiveCondition(DataSyncSqlModel model, string alias)
		{
			return null;
		}

		internal virtual void PutInsertUpdate(TargetEntitySqlModel entity, ISqlDumper dmp)
		{
			if (AllowUpdate)
				entity.PutUpdate(dmp, null);
			if (AllowInsert)
				entity.PutInsert(dmp, null);
		}

		internal virtual void PutDelete(TargetEntitySqlModel entity, ISqlDumper dmp)
		{
			if (AllowDelete)
				entity.PutMissing(dmp, null, null);
		}
	}

	public class SimpleLifetimeHandler : LifetimeHandlerBase
	{
		public bool Insert { get; set; } = true;
		public bool Update { get; set; } = true;
		public bool Delete { get; set; }

		protected override bool AllowInsert => Insert;
		protected override bool AllowUpdate => Update;
		protected override bool AllowDelete => Delete;
	}

	/// <summary>Rows gone from the source are marked (IsDeletedColumn = 1, DeletedDateColumn = sync time) instead of deleted.</summary>
	public class MarkDeleteLifetimeHandler : LifetimeHandlerBase
	{
		public bool Insert { get; set; } = true;
		public bool Update { get; set; } = true;
		public bool MarkDelete { get; set; }
		public ReliveModeEnum ReliveMode { get; set; }
		public string IsDeletedColumn { get; set; }
		public string DeletedDateColumn { get; set; }

		internal override string GetLiveCondition(DataSyncSqlModel model, string alias)
		{
			if (IsDeletedColumn != null)
				return model.Format("(%i.%i = 0 ^or %i.%i ^is ^null)", alias, IsDeletedColumn, alias, IsDeletedColumn);
			if (DeletedDateColumn != null)
				return model.Format("%i.%i ^is ^null", alias, DeletedDateColumn);
			return null;
		}

		string MarkSet(DataSyncSqlModel model, bool deleted)
		{
			string res = null;
			if (IsDeletedColumn != null)
				res = model.Format("%i = %s", IsDeletedColumn, deleted ? "1" : "0");
			if (DeletedDateColumn != null)
				res = (res != null ? res + ", " : "") + model.Format("%i = %s", DeletedDateColumn, deleted ? model.NowSql : "NULL");
			return res;
		}

		internal override void PutInsertUpdate(TargetEntitySqlModel entity, ISqlDumper dmp)
		{
			var model = entity.Model;
			string live = GetLiveCondition(model, "tgt");
			if (live != null && ReliveMode == ReliveModeEnum.MarkRelive && (Insert || Update))
				entity.PutUpdate(dmp, "NOT " + live, MarkSet(model, false), false, "RELIVE");
			if (Update)
				entity.PutUpdate(dmp, live);
			if (Insert)
				entity.PutInsert(dmp, ReliveMode == ReliveModeEnum.InsertNew ? live : null);
		}

		internal override void PutDelete(TargetEntitySqlModel entity, ISqlDumper dmp)
		{
			string live = GetLiveCondition(entity.Model, "tgt");
			if (MarkDelete && live != null)
				entity.PutMissing(dmp, live, MarkSet(entity.Model, true));
		}
	}

	/// <summary>Keeps old versions: a changed or gone row gets ValidToColumn = sync time, the new version is inserted with ValidFromColumn = sync time.</summary>
	public class KeepHistoryLifetimeHandler : LifetimeHandlerBase
	{
		public string ValidFromColumn { get; set; }
		public string ValidToColumn { get; set; }

		internal override string GetLiveCondition(DataSyncSqlModel model, string alias)
		{
			return ValidToColumn != null ? model.Format("%i.%i ^is ^null", alias, ValidToColumn) : null;
		}

		internal override void PutInsertUpdate(TargetEntitySqlModel entity, ISqlDumper dmp)
		{
			var model = entity.Model;
			string live = GetLiveCondition(model, "tgt");
			if (live == null)
			{
				base.PutInsertUpdate(entity, dmp);
				return;
			}
			entity.PutUpdate(dmp, live, model.Format("%i = %s", ValidToColumn, model.NowSql), true, "CLOSE CHANGED");
			if (ValidFromColumn != null)
				entity.PutInsert(dmp, live, ValidFromColumn, model.NowSql);
			else
				entity.PutInsert(dmp, live);
		}

		internal override void PutDelete(TargetEntitySqlModel entity, ISqlDumper dmp)
		{
			string live = GetLiveCondition(entity.Model, "tgt");
			if (live != null)
				entity.PutMissing(dmp, live, entity.Model.Format("%i = %s", ValidToColumn, entity.Model.NowSql));
		}
	}
}
