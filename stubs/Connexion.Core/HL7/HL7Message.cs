// Stand-in for the host engine: an HL7 message, parsed into typed segments and written in wire form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Connexion.Core.HL7
{
    public class HL7Message
    {
        /// <summary>
        /// Parses a whole message; segments may end with \r, \n or \r\n. Segments without a class
        /// of their own are kept as plain segments.
        /// </summary>
        public HL7Message(string text)
        {
            foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = line.Split('|')[0];
                Segment segment = name switch
                {
                    "MSH" => new MSH(),
                    "PID" => new PID(),
                    "PV1" => new PV1(),
                    "NK1" => new NK1(),
                    "IN1" => new IN1(),
                    "ORC" => new ORC(),
                    "OBR" => new OBR(),
                    "OBX" => new OBX(),
                    _ => new Segment(name)
                };
                // MSH-2 (the encoding characters) is held as an empty placeholder; the standard
                // delimiters are assumed.
                segment.m_Node.Parse(name == "MSH" ? line.Remove(4, 4) : line);
                Segments.Append(segment);
            }
        }

        public SegmentCollection Segments { get; } = new SegmentCollection();

        public MSH MSH => Segments.FirstOrDefault<MSH>();

        /// <summary>
        /// The wire form: every segment, the last one included, ends with \r.
        /// </summary>
        public override string ToString()
        {
            return string.Concat(Segments.Select(s => s + "\r"));
        }
    }

    public class SegmentCollection : IEnumerable<Segment>
    {
        private readonly List<Segment> m_Segments = new List<Segment>();

        public void Append<T>(T segment) where T : Segment
        {
            m_Segments.Add(segment);
        }

        public T FirstOrDefault<T>() where T : Segment
        {
            return m_Segments.OfType<T>().FirstOrDefault();
        }

        public IEnumerator<Segment> GetEnumerator()
        {
            return m_Segments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
