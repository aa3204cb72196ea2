namespace Zentarix.Common.ClientInterface
{
    /// <summary>
    /// Codes sent as the only type mask of an Insert call to ask the server for a type
    /// operation instead of storing objects.
    /// </summary>
    internal enum OperationCode
    {
        /// <summary>
        /// Compare the client's definition with the stored one.
        /// </summary>
        TypeCheck = -1,
        /// <summary>
        /// Register the sent type definitions.
        /// </summary>
        TypeDefinition = -2,
        /// <summary>
        /// Remove the sent type definitions.
        /// </summary>
        TypeDefinitionDelete = -3,
    }
}
