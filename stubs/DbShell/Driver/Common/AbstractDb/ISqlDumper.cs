// Stand-in for DbShell's ISqlDumper: writes SQL commands (formatted fragments, DDL, identity switches) into an ISqlOutputStream.
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.AbstractDb
{
	public interface ISqlDumper
	{
		SqlFormatProperties FormatProperties { get; }
		ISqlDialect Dialect { get; }
		IDatabaseFactory Factory { get; }

		/// <summary>
		/// Format codes: ^word = keyword in SqlCommandCase; %i identifier; %f full name (NameWithSchema or named object);
		/// %v value literal; %s raw string; %k keyword; %,i %,v %,f %,s comma lists; %;i list with one item per line;
		/// &amp;n new line; &amp;&gt; indent; &amp;&lt; unindent; %% and &amp;&amp; write % and &amp;.
		/// </summary>
		void Put(string format, params object[] args);
		void PutCmd(string format, params object[] args);
		void WriteRaw(string text);
		void EndCommand();

		void AllowIdentityInsert(NameWithSchema table, bool allow);
		void TruncateTable(NameWithSchema table);

		void CreateTable(TableInfo table);
		void DropTable(TableInfo table, bool testIfExists);
		void RenameTable(TableInfo table, string newName);
		void ChangeTableSchema(TableInfo table, string newSchema);

		void CreateColumn(ColumnInfo column);
		void DropColumn(ColumnInfo column);
		void RenameColumn(ColumnInfo column, string newName);
		void ChangeColumn(ColumnInfo oldColumn, ColumnInfo newColumn);

		void CreatePrimaryKey(PrimaryKeyInfo pk);
		void DropPrimaryKey(PrimaryKeyInfo pk);
		void CreateForeignKey(ForeignKeyInfo fk);
		void DropForeignKey(ForeignKeyInfo fk);
		void CreateIndex(IndexInfo index);
		void DropIndex(IndexInfo index);
		void CreateCheck(CheckInfo check);
		void DropCheck(CheckInfo check);
		void CreateUnique(UniqueInfo unique);
		void DropUnique(UniqueInfo unique);
		void RenameConstraint(ConstraintInfo constraint, string newName);

		void CreateView(ViewInfo view);
		void DropView(ViewInfo view, bool testIfExists);
		void AlterView(ViewInfo view);
		void RenameView(ViewInfo view, string newName);
		void ChangeViewSchema(ViewInfo view, string newSchema);

		void CreateStoredProcedure(StoredProcedureInfo proc);
		void DropStoredProcedure(StoredProcedureInfo proc, bool testIfExists);
		void AlterStoredProcedure(StoredProcedureInfo proc);
		void RenameStoredProcedure(StoredProcedureInfo proc, string newName);
		void ChangeStoredProcedureSchema(StoredProcedureInfo proc, string newSchema);

		void CreateFunction(FunctionInfo func);
		void DropFunction(FunctionInfo func, bool testIfExists);
		void AlterFunction(FunctionInfo func);
		void RenameFunction(FunctionInfo func, string newName);
		void ChangeFunctionSchema(FunctionInfo func, string newSchema);

		void CreateTrigger(TriggerInfo trigger);
		void DropTrigger(TriggerInfo trigger, bool testIfExists);
		void AlterTrigger(TriggerInfo trigger);
		void RenameTrigger(TriggerInfo trigger, string newName);
		void ChangeTriggerSchema(TriggerInfo trigger, string newSchema);
	}
}
