namespace Zalnomex.API.Client.DTO
{
    /// <summary>
    /// Carries a single boolean outcome with no other data.
    /// </summary>
    public class BoolResponseDTO
    {
        /// <summary>
        /// A new instance reports false until this is set.
        /// </summary>
        public bool Success { get; set; }
    }
}
