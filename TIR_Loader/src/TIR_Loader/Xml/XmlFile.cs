using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TIR_Loader.Xml
{
    /// <summary>
    /// An XML document fetched from the server: read into T, and saved as it came.
    /// </summary>
    public abstract class XmlFile<T> where T : class
    {
        private readonly String _xml;
        protected readonly T Content;
        public Boolean InitSuccess { get; private set; }

        protected XmlFile(String xml)
        {
            _xml = xml;
            try
            {
                // Java writes a DOCTYPE into its properties XML; it is not fetched.
                using(XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                {
                    Content = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
                InitSuccess = Content != null;
            }
            catch(InvalidOperationException)
            {
                InitSuccess = false;
            }
        }

        public void Write(String path)
        {
            File.WriteAllText(path, _xml);
        }
    }
}
