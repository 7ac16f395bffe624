/*
 * XmlSerializer classes for a list of keyed entries, where each entry element's key attribute and
 * inner text become an Entry. RemoteConfig and FolderConfig parse that same shape through XmlFile
 * and differ only in name, each exposing the result as ConfigProperties.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TIR_Loader.Xml
{
    /// <summary>
    /// Java properties XML: &lt;properties&gt;&lt;entry key="…"&gt;text&lt;/entry&gt;…&lt;/properties&gt;.
    /// </summary>
    [XmlRoot(ElementName = "properties")]
    public class Properties
    {
        [XmlElement(ElementName = "entry")]
        public List<Entry> Entry { get; set; }
    }

    public class Entry
    {
        [XmlAttribute(AttributeName = "key")]
        public String Key { get; set; }

        [XmlText]
        public String Text { get; set; }
    }

    public class RemoteConfig : XmlFile<Properties>
    {
        public RemoteConfig(String xml) : base(xml) { }
        public Properties ConfigProperties { get { return Content; } }
    }

    public class FolderConfig : XmlFile<Properties>
    {
        public FolderConfig(String xml) : base(xml) { }
        public Properties ConfigProperties { get { return Content; } }
    }
}
