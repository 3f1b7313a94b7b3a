namespace TeldaVan.Core.ContentModels
{
	/// <summary>
	/// How a document obtains its database connection.
	/// </summary>
	public enum DocumentConnectionMode
	{
		/// <summary>
		/// Document has specific connection, in which it was open
		/// </summary>
		FixedConnection,
		/// <summary>
		/// Content object use some working database connection (default database in connection, ...)
		/// </summary>
		MultipleConnection,
		/// <summary>
		/// Content object cannot connect to any database
		/// </summary>
		NoConnection,
		/// <summary>
		/// Content object uses direct connection to remote server
		/// </summary>
		ServerConnection
	}
}
