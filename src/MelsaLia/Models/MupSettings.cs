/*
 * Reads a MUP definition XML file and collects the registry-key entries under its full package
 * identifier into a list of MupRegistryKey objects. ParseMup loads the document and binds the
 * schema namespace, then calls ParseMupRegistryKeys, which queries that same document and
 * namespace manager, so the private parser only works after ParseMup has loaded the file. If the
 * file fails to load, ParseMup logs the exception, sets the bundle's localized Error_1603 message
 * and returns false.
 */
using BootstrapperUX.Models;
using TorsaZo.Models;
using System;
using System.Collections.Generic;
using System.Xml;

namespace MelsaLia.Models
{
    public class MupSettings
    {
        /// <summary>
        /// Used only to set ResultMessage when loading fails.
        /// </summary>
        TorritixUWDInstallBundle m_model = null;

        XmlDocument m_xmlDoc = null;
        /// <summary>
        /// Binds prefix "p" to the MUP schema namespace, because XPath has no default namespace and
        /// unprefixed queries would match nothing in a namespaced document.
        /// </summary>
        XmlNamespaceManager m_xmlnsManager = null;

        /// <summary>
        /// Filled by ParseMup, and each call appends, so parsing twice gives duplicate entries.
        /// </summary>
        public List<MupRegistryKey> MupRegistryKeys;

        public MupSettings(TorritixUWDInstallBundle model)
        {
            m_model = model;
            MupRegistryKeys = new List<MupRegistryKey>();
        }

        public bool ParseMup(string xmlFile)
        {
            m_xmlDoc = new XmlDocument();
            // With a null resolver the loader does not fetch external DTDs or entities that the
            // file refers to.
            m_xmlDoc.XmlResolver = null;
            try
            {
                m_xmlDoc.Load(xmlFile);
                m_xmlnsManager = new XmlNamespaceManager(m_xmlDoc.NameTable);
                m_xmlnsManager.AddNamespace("p", "http://schemas.torritix.com/openmanage/cm/2/0/mupdefinition.xsd");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                m_model.ResultMessage = m_model.GetLocalizedString("Error_1603");
                return false;
            }

            // This call is outside the try, so an exception here reaches the caller instead of
            // turning into a false result.
            ParseMupRegistryKeys();

            return true;
        }

        bool ParseMupRegistryKeys()
        {
            XmlNode registryKeysNode = m_xmlDoc.SelectSingleNode("/p:MUPDefinition/p:inventorymetadata/p:fullpackageidentifier/p:registrykeys", m_xmlnsManager);
            // A file without a registrykeys node leaves the list empty, and ParseMup still returns
            // true.
            if (registryKeysNode != null)
            {
                foreach (XmlNode node in registryKeysNode.SelectNodes("p:registrykey", m_xmlnsManager))
                {
                    XmlNode nameNode = node.SelectSingleNode("p:name", m_xmlnsManager);
                    XmlNode valueNode = node.SelectSingleNode("p:value", m_xmlnsManager);
                    XmlNode displayNameNode = node.SelectSingleNode("p:displayName", m_xmlnsManager);
                    XmlNode displayValueNode = node.SelectSingleNode("p:displayValue", m_xmlnsManager);

                    MupRegistryKey key = new MupRegistryKey();
                    // A missing child element leaves its field null rather than an empty string.
                    key.Name = nameNode != null ? nameNode.InnerText : null;
                    key.Value = valueNode != null ? valueNode.InnerText : null;
                    key.DisplayName = displayNameNode != null ? displayNameNode.InnerText : null;
                    key.DisplayValue = displayValueNode != null ? displayValueNode.InnerText : null;

                    MupRegistryKeys.Add(key);
                }
            }

            return true;
        }
    }

    public class MupRegistryKey
    {
        public string Name, Value;
        public string DisplayName, DisplayValue;
    }
}
