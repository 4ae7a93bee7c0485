namespace Zalnomex.VAF
{
    ///<summary>
    /// The types of Zalnomex creation operations
    ///</summary>
    ///<remarks>
    /// Don't modify these values.
    ///</remarks>
    public enum ZalnomexCreationType
    {
        /// <summary>
        /// Values come from declaration order (0, 1, 2); reordering changes them.
        /// </summary>
        GroupCreation,
        UserCreation,
        HubCreation
    }
}
