using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace PELLERIX.Common
{
    /// <summary>
    /// Small helpers shared by the libraries: reading and writing the child elements of XML exports.
    /// Numbers are written with '.' as decimal separator (the writers force an invariant format), so
    /// they are read back the same way.
    /// </summary>
    public static partial class Helper
    {
        /// <summary>Appends an empty element &lt;name/&gt; to parent and returns it.</summary>
        public static XmlElement addElement(XmlDocument doc, XmlElement parent, string name)
        {
            XmlElement element = doc.CreateElement(name);
            parent.AppendChild(element);
            return element;
        }

        /// <summary>Appends &lt;name&gt;value&lt;/name&gt; to parent and returns it.</summary>
        public static XmlElement addElement(XmlDocument doc, XmlElement parent, string name, string value)
        {
            XmlElement element = addElement(doc, parent, name);
            element.InnerText = value ?? "";
            return element;
        }

        /// <summary>The first child element of parent named name, or null.</summary>
        public static XmlElement getElement(XmlElement parent, string name)
        {
            if (parent == null)
                return null;
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.Name == name)
                    return element;
            }
            return null;
        }

        /// <summary>All child elements of parent named name.</summary>
        public static List<XmlElement> getElements(XmlElement parent, string name)
        {
            List<XmlElement> list = new List<XmlElement>();
            if (parent == null)
                return list;
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement element && element.Name == name)
                    list.Add(element);
            }
            return list;
        }

        /// <summary>The text of the child element name, or defaultValue when it is missing.</summary>
        public static string getElementValue(XmlElement parent, string name, string defaultValue)
        {
            XmlElement element = getElement(parent, name);
            return element == null ? defaultValue : element.InnerText;
        }

        /// <summary>The text of the child element name, or "" when it is missing.</summary>
        public static string getElementValue(XmlElement parent, string name)
        {
            return getElementValue(parent, name, "");
        }

        public static int getElementIntValue(XmlElement parent, string name, int defaultValue)
        {
            int value;
            XmlElement element = getElement(parent, name);
            if (element != null && int.TryParse(element.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            return defaultValue;
        }

        public static int getElementIntValue(XmlElement parent, string name)
        {
            return getElementIntValue(parent, name, 0);
        }

        public static long getElementInt64Value(XmlElement parent, string name)
        {
            long value;
            XmlElement element = getElement(parent, name);
            if (element != null && long.TryParse(element.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            return 0;
        }

        public static double getElementDoubleValue(XmlElement parent, string name)
        {
            double value;
            XmlElement element = getElement(parent, name);
            if (element != null && double.TryParse(element.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return value;
            return 0.0;
        }

        /// <summary>"True"/"False" (any case) of the child element name, or defaultValue.</summary>
        public static bool getElementBoolValue(XmlElement parent, string name, bool defaultValue)
        {
            XmlElement element = getElement(parent, name);
            if (element == null)
                return defaultValue;
            string text = element.InnerText.Trim();
            bool value;
            if (bool.TryParse(text, out value))
                return value;
            return defaultValue;
        }

        public static bool getElementBoolValue(XmlElement parent, string name)
        {
            return getElementBoolValue(parent, name, false);
        }
    }
}
