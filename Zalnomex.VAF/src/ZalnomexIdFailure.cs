namespace Zalnomex.VAF
{
    /// <summary>
    /// Enumeration indicating why the Zalnomex ID is not working as it should.
    /// </summary>
    public enum ZalnomexIdFailure
    {
        /// <summary>
        /// No failure.
        /// </summary>
        NoFailure = 0,

        /// <summary>
        /// Missing Zalnomex ID
        /// </summary>
        Missing = 1,

        /// <summary>
        /// Missing Zalnomex ID value.
        /// </summary>
        NoValue = 2,

        /// <summary>
        /// Zalnomex ID value not guid.
        /// </summary>
        ValueNotGuid = 3,
    }
}
