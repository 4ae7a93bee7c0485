// Stand-in for the M-Files server API (MFilesAPI): an in-memory vault. Not the product.
using System.Collections.Generic;

namespace MFilesAPI
{
    public partial class Vault
    {
        /// <summary>Named value storage: namespace and key to a JSON text.</summary>
        internal readonly Dictionary<string, string> SharedValues = new Dictionary<string, string>();

        /// <summary>The application installed in this vault.</summary>
        internal object Application;
    }
}
