/*
 * Static helpers that read and write LINQ to XML values and attributes and manage namespace
 * declarations. The sequence-based accessors act only on the first element of a sequence, and
 * return null or do nothing when the sequence is empty. CreateNamespaceAttribute tags each
 * namespace declaration with its XNamespace. RemoveNamespaceAttributes later reads that tag to
 * decide whether a declaration on an element is redundant and can be dropped, or should be moved
 * into a shared list of promoted declarations. The nested closure holds the in-scope prefix and
 * namespace arrays and that list, so the same removal can be applied element by element.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace mMail.My
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    [DebuggerNonUserCode]
    internal sealed partial class InternalXmlHelper
    {
        /// <summary>
        /// The constructor is private because every member is static, so no instance is ever
        /// needed.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private InternalXmlHelper()
        {
        }

        /// <summary>
        /// Returns the Value of the first element only, or null when the sequence is empty.
        /// </summary>
        public static string get_Value(IEnumerable<XElement> source)
        {
            foreach (XElement item in source)
            {
                return item.Value;
            }
            return null;
        }

        /// <summary>
        /// Assigns only the first element, and the break stops after it; an empty sequence is left
        /// unchanged.
        /// </summary>
        public static void set_Value(IEnumerable<XElement> source, string value)
        {
            foreach (XElement item in source)
            {
                item.Value = value;
                break;
            }
        }

        public static string get_AttributeValue(IEnumerable<XElement> source, XName name)
        {
            foreach (XElement item in source)
            {
                // The explicit string conversion of an XAttribute yields null when the attribute
                // is absent, so a missing attribute reads as null.
                return (string)item.Attribute(name);
            }
            return null;
        }

        public static void set_AttributeValue(IEnumerable<XElement> source, XName name, string value)
        {
            foreach (XElement item in source)
            {
                // SetAttributeValue removes the attribute when value is null, so passing null
                // deletes it.
                item.SetAttributeValue(name, value);
                break;
            }
        }

        public static string get_AttributeValue(XElement source, XName name)
        {
            return (string)source.Attribute(name);
        }

        public static void set_AttributeValue(XElement source, XName name, string value)
        {
            source.SetAttributeValue(name, value);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XAttribute CreateAttribute(XName name, object value)
        {
            // A null value produces no attribute at all, instead of an attribute with an empty
            // value.
            if (value == null)
            {
                return null;
            }
            else
            {
                return new XAttribute(name, value);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XAttribute CreateNamespaceAttribute(XName name, XNamespace ns)
        {
            XAttribute attribute = new XAttribute(name, ns.NamespaceName);
            // The annotation records the namespace object so RemoveNamespaceAttributes can compare
            // it against in-scope and promoted declarations.
            attribute.AddAnnotation(ns);
            return attribute;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static object RemoveNamespaceAttributes(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes, object obj)
        {
            if (!object.ReferenceEquals(obj, null))
            {
                // An XElement goes to the element overload, any other non-null enumerable goes to
                // the overload taking a sequence, and every other object is returned untouched.
                if (obj is XElement)
                    return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, (XElement)obj);
                if (obj is System.Collections.IEnumerable)
                    return RemoveNamespaceAttributes(inScopePrefixes, inScopeNs, attributes, (System.Collections.IEnumerable)obj);
            }
            return obj;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public static XElement RemoveNamespaceAttributes(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes, XElement e)
        {
            if (e != null)
            {
                XAttribute attr = e.FirstAttribute;
                while (attr != null)
                {
                    // Removing attr detaches it from e, so the next attribute is read first to
                    // keep the walk going.
                    XAttribute next = attr.NextAttribute;
                    if (attr.IsNamespaceDeclaration)
                    {
                        // Only declarations carrying an XNamespace annotation are considered; any
                        // others stay on the element.
                        XNamespace ns = attr.Annotation<XNamespace>();
                        string prefix = attr.Name.LocalName;
                        if (ns != null)
                        {
                            // Check against inscope prefixes
                            if (inScopePrefixes != null && inScopeNs != null)
                            {
                                // The two arrays are paired by index, so inScopeNs needs at least
                                // as many entries as inScopePrefixes.
                                for (int i = 0, loopTo = inScopePrefixes.Length - 1; i <= loopTo; i++)
                                {
                                    string inScopePrefix = inScopePrefixes[i];
                                    XNamespace inScopeName = inScopeNs[i];
                                    // A prefix match ends the checks even when the namespaces
                                    // differ. For example, if prefix a is in scope as X, a
                                    // declaration a=X is removed, while a=Y stays on the element
                                    // and is not hoisted.
                                    if (prefix.Equals(inScopePrefix))
                                    {
                                        if (ns == inScopeName)
                                            attr.Remove();
                                        attr = null;
                                        break;
                                    }
                                }
                            }

                            // Check against attributes already promoted
                            if (!(attr == null))
                            {
                                if (!(attributes == null))
                                {
                                    for (int i = 0, loopTo1 = attributes.Count - 1; i <= loopTo1; i++)
                                    {
                                        XAttribute promoted = attributes[i];
                                        string attributeName = promoted.Name.LocalName;
                                        // Promoted entries without an annotation are skipped, so
                                        // only tagged declarations can make a later one redundant.
                                        XNamespace attributeNS = promoted.Annotation<XNamespace>();
                                        if (!(attributeNS == null))
                                        {
                                            if (prefix.Equals(attributeName))
                                            {
                                                if (ns == attributeNS)
                                                    attr.Remove();
                                                attr = null;
                                                break;
                                            }
                                        }
                                    }
                                }

                                // Hoist the attribute to the top
                                if (attr != null)
                                {
                                    // A declaration that matched nothing is moved off the element
                                    // into the shared list, so later elements processed with the
                                    // same list treat it as already promoted.
                                    attr.Remove();
                                    attributes.Add(attr);
                                }
                            }
                        }
                    }
                    attr = next;
                }
            }
            // The same element is returned, changed in place; a null element comes back as null.
            return e;
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        private sealed class RemoveNamespaceAttributesClosure
        {
            private readonly string[] m_inScopePrefixes;
            private readonly XNamespace[] m_inScopeNs;
            /// <summary>
            /// This list is shared and grows as declarations are hoisted, so it accumulates state
            /// across every element processed by one closure.
            /// </summary>
            private readonly List<XAttribute> m_attributes;

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal RemoveNamespaceAttributesClosure(string[] inScopePrefixes, XNamespace[] inScopeNs, List<XAttribute> attributes)
            {
                this.m_inScopePrefixes = inScopePrefixes;
                this.m_inScopeNs = inScopeNs;
                this.m_attributes = attributes;
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal XElement ProcessXElement(XElement elem)
            {
                return RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, elem);
            }

            [EditorBrowsable(EditorBrowsableState.Never)]
            internal object ProcessObject(object obj)
            {
                // Unlike the static object overload, sequences are not walked here; any object
                // that is not an element is returned as is.
                if (obj is XElement)
                    return RemoveNamespaceAttributes(m_inScopePrefixes, m_inScopeNs, m_attributes, (XElement)obj);
                return obj;
            }
        }
    }
}
