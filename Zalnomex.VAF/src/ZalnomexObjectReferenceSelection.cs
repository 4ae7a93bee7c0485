namespace Zalnomex.VAF
{
    /// <summary>
    /// Describes the options for looking at objects based on their Zalnomex references.
    /// </summary>
    public enum ZalnomexObjectReferenceSelection
    {
        /// <summary>
        /// All objects, irrespective of their Zalnomex reference.
        /// </summary>
        All = 0,

        /// <summary>
        /// Only those objects without a Zalnomex reference in M-Files.
        /// </summary>
        OnlyUncreated = 1,

        /// <summary>
        /// Only those objects that have a Zalnomex reference.
        /// </summary>
        OnlyCreated = 2,
    }
}
