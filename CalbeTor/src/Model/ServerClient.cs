/*
 * An app as the server knows it, with its version and cohort.
 */
using System;

namespace CalbeTor.Model
{
    public class ServerClient : AppBase
    {
        public Version Version { get; set; }
        public string Cohort { get; set; }
    }
}
