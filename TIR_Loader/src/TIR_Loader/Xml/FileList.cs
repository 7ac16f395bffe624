/*
 * Maps the file list XML, a files root holding jar elements with name, path, crc, length and
 * unpack attributes, onto classes that XmlSerializer fills. FileList parses a string through
 * XmlFile and exposes the result as Files.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TIR_Loader.Xml
{
    [XmlRoot(ElementName = "files")]
    public class Files
    {
        [XmlElement(ElementName = "jar")]
        public List<Jar> Jar { get; set; }
    }

    public class Jar
    {
        [XmlAttribute(AttributeName = "name")]
        public String Name { get; set; }

        [XmlAttribute(AttributeName = "path")]
        public String Path { get; set; }

        [XmlAttribute(AttributeName = "crc")]
        public String Crc { get; set; }

        [XmlAttribute(AttributeName = "length")]
        public String Length { get; set; }

        [XmlAttribute(AttributeName = "unpack")]
        public Boolean Unpack { get; set; }
    }

    public class FileList : XmlFile<Files>
    {
        public FileList(String xml) : base(xml) { }
        public Files Files { get { return Content; } }
    }
}
