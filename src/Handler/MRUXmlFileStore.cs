using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using log4net;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// An IMRUStore that keeps the ranked list as DataContract XML, encrypted through CryptoUtils.
    /// A missing, unreadable or undecryptable file loads as null.
    /// </summary>
    public class MRUXmlFileStore<T> : IMRUStore<T>
    {
        private string _xmlFilePath;
        private readonly static ILog LOG = LogManager.GetLogger(typeof(MRUAction<T>));

        /// <summary>
        /// MRU data root object for Serialization and De-Serialization
        /// </summary>
        [DataContract(Name = "r")]
        public class MRURootObject
        {
            /// <summary>
            /// The short contract names "r" and "i" are part of the stored format; renaming them
            /// makes files that already exist fail to load.
            /// </summary>
            [DataMember(Name = "i")]
            public LinkedList<T> Items { get; set; }
        }

        public MRUXmlFileStore(string xmlFilePath)
        {
            _xmlFilePath = xmlFilePath;
        }

        /// <summary>
        /// Load MRU Data From MRU File
        /// </summary>
        /// <returns>MRU Url Collection in Linked List</returns>
        public LinkedList<T> Load()
        {
            //Return if file Path is empty
            if (string.IsNullOrEmpty(_xmlFilePath))
                return null;

            //Return if file does not exist
            if (!File.Exists(_xmlFilePath))
                return null;

            try
            {
                var decryptedData = CryptoUtils.DecryptBytes(File.ReadAllBytes(_xmlFilePath));
                
                // Save encrypts UTF-16 text, so the decrypted bytes are read back as UTF-16 here.
                // The text is then re-encoded as UTF-8 for the XML reader, so both steps must
                // change together.
                var decryptedDataString= Encoding.Unicode.GetString(decryptedData);

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes((decryptedDataString) ?? string.Empty)))
                {

                    //Deserialize Xml data
                    var deserializer = new DataContractSerializer(typeof(MRURootObject));
                    // Default quotas are used; a very large stored list may fail to read, which is
                    // caught and yields null.
                    var reader = System.Xml.XmlDictionaryReader.CreateTextReader(ms, new System.Xml.XmlDictionaryReaderQuotas());

                    //Return MRU Url Collection
                    return ((MRURootObject)deserializer.ReadObject(reader)).Items;
                }
            }
            catch (Exception error)
            {
                LOG.Info(error);
            }

            return null;
        }

        /// <summary>
        /// Save ranks in MRU File
        /// </summary>
        /// <param name="ranks">MRU Url Collection to save</param>
        public void Save(LinkedList<T> ranks)
        {
            try
            {
                using (var stm = new MemoryStream())
                {
                    var mruRootObject = new MRURootObject()
                    {
                        Items = ranks
                    };
                    //Serialize the data to xml format
                    var serializer = new DataContractSerializer(typeof(MRURootObject));
                    serializer.WriteObject(stm, mruRootObject);
                    stm.Position = 0;

                    var sreader = new StreamReader(stm);
                    
                    // The XML is read back as text and stored as UTF-16 before encryption, to
                    // match how Load decodes it.
                    var encryptedData = CryptoUtils.EncryptBytes(Encoding.Unicode.GetBytes(sreader.ReadToEnd()));

                    //Finally write serialized string to file
                    File.WriteAllBytes(_xmlFilePath, encryptedData);
                }
            }
            catch (Exception error)
            {
                LOG.Info(error);
            }
        }
    }
}
