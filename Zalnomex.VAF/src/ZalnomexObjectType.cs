namespace Zalnomex.VAF
{
    /// <summary>
    /// Type of Zalnomex object.
    /// </summary>
    public enum ZalnomexObjectType
    {
        /// <summary>
        /// Indicates that the object being processed is a Zalnomex Hub.
        /// </summary>
        Hub = 0,

        /// <summary>
        /// Indicates that the object being processed is a Zalnomex User.
        /// </summary>
        User = 1,

        /// <summary>
        /// Indicates that the object being processed is a Zalnomex Group.
        /// </summary>
        Group = 2
    }
}
