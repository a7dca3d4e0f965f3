using System;
using System.Xml;

namespace CetsBoot
{
    /** 
	 * Represents an Xml element. Contains no mediator to the Xml engine.
	 * Used as the main data interchange in Xml format.
	 */
    public class Element
    {
        public XmlDocument OwnerDoc;
        public XmlElement Xml;
        /// <summary>
        /// Allocs counts every Element created and Alive counts those not yet finalized. These
        /// plain static counters are not thread-safe.
        /// </summary>
        public static int Allocs, Alive;
        internal Element() { Allocs++; Alive++; }
        public Element(XmlElement e) { Xml = e; this.OwnerDoc = e.OwnerDocument; Allocs++; Alive++; }
        ~Element() { Alive--; }
        /**
         * Gets all attributes for this element.
         */
        public string[] Attributes
        {
            get { int n = Xml.Attributes.Count; string[] ats = new string[n]; for (int i = 0; i < n; i++) ats[i] = Xml.Attributes[i].Name; return ats; }
        }
        /**
         * Gets the inner text of this Element.
         */
        public string Text
        {
            get { return Xml.InnerText; }
            set { if (value != null) Xml.InnerText = value; }
        }
        /**
         * Gets the attribute as a raw string.
         */
        public string GetRawAttribute(string name)
        {
            XmlAttribute a = Xml.Attributes[name];
            if (a == null)
                return "";
            return a.Value;
        }
        /**
         * Gets the attribute, returning a trimmed string.
         * To get the value as a raw string, use the GetRawAttribute method.
         */
        public string GetAttribute(string name)
        {
            return GetRawAttribute(name).Trim();
        }
        /**
         * Sets an attribute. An empty or null value removes the attribute from the Element.
         */
        public void SetAttribute(string name, string val)
        {
            // A value that is empty or only whitespace removes the attribute, so an attribute is
            // never set to blank.
            if (val == null || val.Trim() == "")
            {
                RemoveAttribute(name);
                return;
            }
            XmlAttribute a = Xml.Attributes[name];
            if (a != null)
            {
                a.Value = val;
                return;
            }
            a = OwnerDoc.CreateAttribute(name);
            a.Value = val;
            Xml.Attributes.Append(a);
        }
        public void RemoveAttribute(string name)
        {
            XmlAttribute a = Xml.Attributes[name];
            if (a != null)
                Xml.Attributes.Remove(a);
        }
        public void RemoveAttribute(Element[] els, string name)
        {
            foreach (Element el in els)
                el.RemoveAttribute(name);
        }

        public void RemoveAttributes()
        {
            Xml.Attributes.RemoveAll();
        }
        /**
         * Gets the raw text of an indexed element of this Element.
         * The string will not be trimmed.
         */
        public string GetRaw(string tag)
        {
            XmlNode n = Xml.SelectSingleNode(tag);
            if (n == null)
                return "";
            return n.InnerText;
        }
        /**
         * Gets or sets the inner text of an indexed element of this Element.
         */
        public string this[string tag]
        {
            get
            {
                return GetRaw(tag);
            }
            // Setting "" or null removes the first matching node from its parent. Otherwise
            // missing path steps are created one per '/' segment, so the tag must be a plain
            // child path, not a general XPath.
            set
            {
                XmlNode n = Xml.SelectSingleNode(tag);
                string s = value == null ? "" : value;
                if (s == "")
                {
                    if (n != null)
                        n.ParentNode.RemoveChild(n);
                    return;
                }
                if (n != null)
                {
                    n.InnerText = s;
                    return;
                }
                XmlElement c = Xml;
                foreach (string t in tag.Split('/'))
                {
                    n = c.SelectSingleNode(t);
                    if (n != null)
                        c = (XmlElement)n;
                    else
                    {
                        XmlElement ch = OwnerDoc.CreateElement(t);
                        c.AppendChild(ch);
                        c = ch;
                    }
                }
                c.InnerText = s;
            }
        }
        public void AddCData(string tag, string val)
        {
            XmlElement er = OwnerDoc.CreateElement(tag);
            er.AppendChild(OwnerDoc.CreateCDataSection(val));
            Xml.AppendChild(er);
        }
        /**
         * Appends value (if not null an empty string) as an indexed element of this Element.
         */
        public Element Append(string tag, string val)
        {
            // Returns null, not an Element, when nothing is appended.
            if (val == null || val.Trim() == "")
                return null;
            XmlElement e = OwnerDoc.CreateElement(tag);
            e.InnerText = val;
            Xml.AppendChild(e);
            return new Element(e);
        }
        /**
         * Gets the tag name of this Element.
         */
        public string Name
        {
            get { return Xml.Name; }
        }
        /**
         * Finds a child using a filter path.
         */
        public Element GetElement(string filter)
        {
            XmlElement el = (XmlElement)Xml.SelectSingleNode(filter);
            return el == null ? null : new Element(el);
        }
        /**
         * Finds a child using a filter path, using only one element found in set, based on index
         */
        public Element GetElement(string filter, int ix)
        {
            // Throws when ix is past the end of the match list.
            XmlElement el = (XmlElement)Xml.SelectNodes(filter)[ix];
            return el == null ? null : new Element(el);
        }
        /**
         * Finds children using a filter path.
         */
        public Element[] GetElements(string filter)
        {
            XmlNodeList list = Xml.SelectNodes(filter);
            Element[] el = new Element[list.Count];
            for (int i = 0; i < el.Length; i++)
                el[i] = new Element((XmlElement)list[i]);
            return el;
        }
        /**
         * Addes an element to this element.
         */
        public Element AddElement(Element child)
        {
            // Nodes from another document are deep-imported first, because XmlNode.AppendChild
            // rejects foreign nodes.
            if (child.Xml.OwnerDocument == Xml.OwnerDocument)
                return new Element((XmlElement)Xml.AppendChild(child.Xml));
            else return new Element((XmlElement)Xml.AppendChild(OwnerDoc.ImportNode(child.Xml, true)));
        }
        /**
         * Adds a element as tagname to this element.
         */
        public Element AddElement(string tag)
        {
            XmlElement e = OwnerDoc.CreateElement(tag);
            Xml.AppendChild(e);
            return new Element(e);
        }
        /**
         * Clones this Element and all its children.
         */
        public Element Clone()
        {
            return new Element((XmlElement)Xml.CloneNode(true));
        }
        /**
         * Remove the indexed child from this element.
         * There is no point in indexing children that are not elements.
         */
        public bool RemoveChild(string tag, int ix)
        {
            XmlNode n = Xml.SelectNodes(tag)[ix];
            if (n == null)
                return false;
            n.ParentNode.RemoveChild(n);
            return true;
        }
        /**
         * Removes the children matching the filter path
         */
        public int RemoveChildren(string filter)
        {
            int c = 0;
            foreach (XmlNode n in Xml.SelectNodes(filter))
            {
                c++;
                n.ParentNode.RemoveChild(n);
            }
            return c;
        }
        /**
         * Renames and replaces this element with tag.
         */
        public Element Rename(string tag)
        {
            XmlElement f = OwnerDoc.CreateElement(tag);
            XmlAttribute[] at = new XmlAttribute[Xml.Attributes.Count];
            Xml.Attributes.CopyTo(at, 0);
            foreach (XmlAttribute a in at)
                f.Attributes.Append(a);
            XmlNode[] s = new XmlNode[Xml.ChildNodes.Count];
            for (int i = 0; i < s.Length; i++)
                s[i] = Xml.ChildNodes[i];
            foreach (XmlNode n in s)
                f.AppendChild(n);
            XmlNode p = Xml.ParentNode;
            if (p != null)
            {
                p.ReplaceChild(f, Xml);
                Xml = f;
            }
            return new Element(f);
        }

        /**
         * Inserts an element at position ix in the child list.
         */
        public void InsertElementAt(Element child, int ix)
        {
            if (child.Xml.OwnerDocument == Xml.OwnerDocument)
                Xml.InsertBefore(child.Xml, Xml.ChildNodes[ix]);
            else Xml.InsertBefore(OwnerDoc.ImportNode(child.Xml, true), Xml.ChildNodes[ix]);
        }
        /**
         * Inserts an element at position ix in the child list.
         */
        public Element InsertElementAt(string tag, int ix)
        {
            Element el = new Element(OwnerDoc.CreateElement(tag));
            Xml.InsertBefore(el.Xml, Xml.ChildNodes[ix]);
            return el;
        }
        /**
         * Inserts an element before or after an indexed element
         */
        public void InsertElementByName(Element newE, Element oldE, bool after)
        {
            // If oldE is not a child, ix ends at Count and newE is appended.
            int ix = 0;
            XmlNodeList nl = Xml.ChildNodes;
            for (int k = 0; k < nl.Count; k++, ix++)
            {
                if (nl[k].Equals(oldE.Xml))
                {
                    break;
                }
            }
            if (after && ix < nl.Count)
                ix++;
            if (ix == nl.Count)
                AddElement(newE);
            else
                InsertElementAt(newE, ix);
        }
        /// <summary>
        /// Compares serialized XML, so attribute order and whitespace count.
        /// </summary>
        public bool Equals(Element el)
        {
            return el.Xml.OuterXml == Xml.OuterXml;
        }
        public override string ToString()
        {
            return Xml.OuterXml;
        }
        /// <summary>
        /// Replaces this element's attributes with copies of the root's, so the root keeps its own.
        /// </summary>
        public void CopyDocumentAttributes()
        {
            var rootAttributes = OwnerDoc.DocumentElement.Attributes;
            if (rootAttributes == null)
                return;
            #region Copy items

            XmlAttribute[] at = new XmlAttribute[rootAttributes.Count];
            rootAttributes.CopyTo(at, 0);
            Xml.RemoveAllAttributes();
            foreach (XmlAttribute a in at)
            {
                Xml.Attributes.Append((XmlAttribute)a.Clone());
            }

            #endregion
        }
    }
}
