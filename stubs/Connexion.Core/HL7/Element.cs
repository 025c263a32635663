// Stand-in for the host engine: the generic HL7 element tree behind every typed segment and field.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Connexion.Core.HL7
{
    /// <summary>
    /// A view of one node of a segment: the segment itself, a field, a repetition, a component or a
    /// sub-component. Typed subclasses only name positions; every view writes to the shared node.
    /// </summary>
    public class Element
    {
        internal Node m_Node;

        /// <summary>
        /// The raw (unescaped) text. On a composite it reads the first component; setting it
        /// replaces all content.
        /// </summary>
        public string Value
        {
            get { return m_Node.Value; }
            set { m_Node.SetValue(value); }
        }

        /// <summary>
        /// Replaces the content with HL7-encoded text (repetitions, components, sub-components).
        /// </summary>
        public void Set(string text)
        {
            m_Node.Parse(text);
        }

        public void Set(Element element)
        {
            Set(element.ToString());
        }

        /// <summary>
        /// The HL7-encoded text, escaped, without trailing parts that were never set.
        /// </summary>
        public override string ToString()
        {
            return m_Node.Encode();
        }

        /// <summary>
        /// Field n of a segment, or component (sub-component) n of a composite. A non-repeating
        /// field reaches its components through its first repetition.
        /// </summary>
        protected T Get<T>(int n) where T : Element, new()
        {
            Node node = m_Node.Level == 1 ? m_Node.Child(0) : m_Node;
            return new T { m_Node = node.Child(m_Node.Level == 0 ? n : n - 1) };
        }
    }

    public class Repeating<T> : Element where T : Element, new()
    {
        public T First => new T { m_Node = m_Node.Child(0) };
    }

    /// <summary>
    /// Holds either raw text (null when never set) or children: fields of a segment (level 0),
    /// repetitions of a field (1), components (2) or sub-components (3).
    /// </summary>
    internal class Node
    {
        private const string Separators = "|~^&";
        private const string Delimiters = "|^~\\&";
        private const string EscapeCodes = "FSRET";

        internal readonly int Level;
        private string m_Value;
        private List<Node> m_Children;

        internal Node(int level)
        {
            Level = level;
        }

        internal string Value => m_Children == null ? m_Value ?? "" : Child(0).Value;

        private bool IsSet => m_Value != null || (m_Children != null && m_Children.Any(c => c.IsSet));

        internal void SetValue(string value)
        {
            m_Value = value;
            m_Children = null;
        }

        internal Node Child(int index)
        {
            if (m_Children == null)
            {
                // Text already held becomes the first child, so a component view keeps it.
                m_Children = new List<Node>();
                if (m_Value != null)
                {
                    m_Children.Add(new Node(Level + 1) { m_Value = m_Value });
                }
                m_Value = null;
            }
            while (m_Children.Count <= index)
            {
                m_Children.Add(new Node(Level + 1));
            }
            return m_Children[index];
        }

        internal void Parse(string text)
        {
            SetValue(null);
            if (text.IndexOfAny(Separators.Substring(Level).ToCharArray()) < 0)
            {
                m_Value = Regex.Replace(text, @"\\([FSRET])\\", m => Delimiters[EscapeCodes.IndexOf(m.Groups[1].Value[0])].ToString());
                return;
            }
            m_Children = text.Split(Separators[Level]).Select(part =>
            {
                Node child = new Node(Level + 1);
                child.Parse(part);
                return child;
            }).ToList();
        }

        internal string Encode()
        {
            if (m_Children == null)
            {
                return Regex.Replace(m_Value ?? "", @"[|^~\\&]", m => "\\" + EscapeCodes[Delimiters.IndexOf(m.Value[0])] + "\\");
            }
            int count = m_Children.FindLastIndex(c => c.IsSet) + 1;
            return string.Join(Separators[Level].ToString(), m_Children.Take(count).Select(c => c.Encode()));
        }
    }
}
