namespace Zentarix.Client
{
	public enum Property
	{
		/// <summary>All databases on server, at least the ones that the current user can see</summary>
		DatabasesList,
		/// <summary>All global (non-query) types, in all databases on server that the current user can see (or in the database, specified in opts)</summary>
		TypesList,
        /// <summary>
        /// Reported per database through GetProperties, like the lists above.
        /// </summary>
        DatabasePath
	}

    /// <summary>
    /// The modes run from least to most server traffic at Get time, with refresh and notification
    /// put off further in the later modes.
    /// </summary>
    public enum ObjectRefreshMode
    {
        /// <summary>
        /// Objects are not refreshed from the database, even if they are not found in memory. 
        /// Server must always send update message.
        /// Use with caution!
        /// </summary>
        AlwaysUseLocalValues,
        /// <summary>
        /// Objects returned by Get() are always pulled from the database. If an object is found locally it is
        /// overwritten with data from the database
        /// </summary>
        AlwaysReturnUpdatedValues,
        /// <summary>
        /// Objects returned by Get are refreshed BUT only if the database is "dirty" (i.e. there were some updates,
        /// which haven't been transfered to the client yet).
        /// </summary>
        TransparentRefresh ,
        /// <summary>
        /// Similar to TransparentRefresh, except no refresh is performed until
        /// Resolve() is called
        /// </summary>
        TransparentUpdateOnly,
        /// <summary>
        /// Similar to TransparentUpdateOnly, except no notifications are sent back to
        /// the client until Resolve() is called
        /// </summary>
        UpdateAfterResolve
    }
}
