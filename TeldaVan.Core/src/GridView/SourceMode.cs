namespace TeldaVan.Core.GridView
{
    /// <summary>
    /// Where a data grid reads its rows from: the database through the display's select, or a
    /// local SQLite storage (a stored query result, a file, or an offline copy).
    /// </summary>
    public enum SourceMode
    {
        Database,
        Storage,
    }
}
