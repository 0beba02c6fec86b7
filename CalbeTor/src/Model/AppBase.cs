using System;

namespace CalbeTor.Model
{
    // Base class for an app, including server only apps
    public abstract class AppBase
    {
        public Guid AppId { get; set; }
        /// <summary>
        /// Virtual so derived apps can supply the name another way; AppId identifies the app.
        /// </summary>
        public virtual string Name { get; set; }
    }
}
