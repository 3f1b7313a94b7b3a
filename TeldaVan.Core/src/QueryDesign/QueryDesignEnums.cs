/*
 * Two enums: how designed query tables are joined or referenced, and which statement kind results.
 */
namespace TeldaVan.Core.QueryDesign
{
	public enum QueryDesignReferenceType
	{
		Inner,
		Outer, 
		Left,
		Right,
		WhereExist,
		WhereNotExist,
		Left1,
		Inner1,
		Computed,
	}
	public enum QueryDesignType
	{
		Select,
		Update,
		Delete,
		InsertIntoNew,
		InsertIntoExisting,
	}

}
