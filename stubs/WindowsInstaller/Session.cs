// Stand-in for Windows Installer's custom action API (WiX DTF, Microsoft.Deployment.WindowsInstaller),
// whose real Session talks to msi.dll, which no machine here has. It holds only what
// CustomActions.cs calls: a property table and a log.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
    /// <summary>What a custom action tells the installer.</summary>
    public enum ActionResult
    {
        Success,
        Failure
    }

    /// <summary>Marks a method that the installer can run as a custom action.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }

    /// <summary>The running install: its property table and its log.</summary>
    public class Session
    {
        /// <summary>The property table, by name.</summary>
        public readonly SortedDictionary<string, string> Properties = new SortedDictionary<string, string>();

        /// <summary>Where Log writes: standard output unless the host sets another writer.</summary>
        public TextWriter LogWriter = Console.Out;

        /// <summary>A property's value; a property never set reads as "".</summary>
        public string this[string property]
        {
            get
            {
                string strValue;
                return Properties.TryGetValue(property, out strValue) ? strValue : "";
            }
            set
            {
                Properties[property] = value;
            }
        }

        /// <summary>Writes a line to the install's log.</summary>
        public void Log(string msg)
        {
            LogWriter.WriteLine(msg);
        }
    }
}
