using System.Collections.Generic;
using CalbeTor.ServerAPIManagement;

namespace CalbeTor.Model
{
    /// <summary>
    /// Transitional structure that could go away in the future.
    /// Combines together an app name with app versions.
    /// </summary>
    public sealed class TransitionalClient
    {
        public string Name { get; set; }
        /// <summary>
        /// Versions the server offers for the named app; this may be empty.
        /// </summary>
        public IEnumerable<VersionResponse> Versions { get; set; }
    }
}
