// Stand-in for DbShell's CDL interfaces: typed value readers/writers, records and row readers moving data between sources and targets.
using System;
using System.Data;
using DbShell.Driver.Common.Structure;

namespace DbShell.Driver.Common.CommonDataLayer
{
	/// <summary>A typed value (after ICdlRecord.ReadValue, the value read).</summary>
	public interface ICdlValueReader
	{
		TypeStorage GetFieldType();
		object BoxTypedValue();
		bool GetBoolean();
		byte[] GetByteArray();
		decimal GetDecimal();
		double GetDouble();
		float GetFloat();
		string GetString();
	}

	/// <summary>Receives a value, either boxed or from a typed value reader.</summary>
	public interface ICdlValueWriter
	{
		void ReadFrom(object value);
		void ReadFrom(ICdlValueReader reader);
	}

	/// <summary>One row: the values of the Structure's columns (null for SQL NULL). ReadValue(i) makes column i the current typed value.</summary>
	public interface ICdlRecord : IDataRecord, ICdlValueReader
	{
		TableInfo Structure { get; }
		void ReadValue(int index);
	}

	/// <summary>A forward-only reader of rows; Structure describes the current result set (null when it has no columns).</summary>
	public interface ICdlReader : ICdlRecord, IDataReader
	{
	}
}
