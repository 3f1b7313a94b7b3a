/*
 * Profiler status, comparison and logical operator codes, filter conditions for int and string
 * columns, and column data types. The operator codes are plain int constants starting at zero, so
 * they are compared by value and are not type-checked the way enum members are.
 */
using System;

namespace TeldaVan.Core.SqlProfiler
{
	public enum ProfilerStatus
	{
		Stopped,Running,Paused,ChangingStatus
	}

	public static class ComparisonOperators
	{
		public const int Equal = 0; 
		public const int NotEqual = 1;
		public const int GreaterThan = 2;
		public const int LessThan = 3;
		public const int GreaterThanOrEqual = 4;
		public const int LessThanOrEqual = 5; 
		public const int Like = 6;
		public const int NotLike = 7;
	}

	public static class LogicalOperators
	{
		public const int AND = 0;
		public const int OR = 1;
	}

	public enum IntFilterCondition
	{
		Equal,NotEqual,GreaterThan,LessThan
	}
	public enum StringFilterCondition
	{
		Like,NotLike
	}
	public enum ProfilerColumnDataType
	{
		Long,DateTime,Byte,Int,String,Guid
	}
}
