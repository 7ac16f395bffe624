/*
 * Reads three settings from the root's child elements. A missing element yields null through the
 * string cast, and malformed text makes XElement.Parse throw out of the constructor.
 */
using System;
using System.Xml.Linq;

namespace TIR_Loader.Xml
{
    /// <summary>
    /// The loader's local settings (update.xml).
    /// </summary>
    public class Manifest
    {
        public String RemoteConfigUri { get; private set; }
        public String StartupFile { get; private set; }
        public String LauncherFile { get; private set; }

        public Manifest(String content)
        {
            XElement root = XElement.Parse(content);
            RemoteConfigUri = (String)root.Element("RemoteConfigUri");
            StartupFile = (String)root.Element("StartupFile");
            LauncherFile = (String)root.Element("LauncherFile");
        }
    }
}
