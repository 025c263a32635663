// Stand-in for the host engine: message attachments kept in a zip archive (DotNetZip).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Connexion.Core.Interface;
using Connexion.Share.Interface;
using Ionic.Zip;
using Ionic.Zlib;

namespace Connexion.Core.Interface
{
    public interface IMessageAttachmentCollection : IEnumerable<IMessageAttachment>
    {
        int Count { get; }
        IMessageAttachment Add(string path, string data);
        IMessageAttachment Add(string path, byte[] data, bool shouldCompress);
        IEnumerable<IMessageAttachment> List();
        IMessageAttachment this[string path] { get; }
        void Import(IMessageAttachmentCollection other);
        void Clear();
        void Save();
    }
}

namespace Connexion.Share.Interface
{
    public interface IMessageAttachment
    {
        string Path { get; }
        bool Compressed { get; }
        Stream GetStream();
    }
}

namespace Connexion.Share
{
    /// <summary>One entry of a saved attachment archive.</summary>
    public class MessageAttachment : IMessageAttachment
    {
        private readonly ZipEntry m_Entry;

        public MessageAttachment(ZipEntry entry)
        {
            m_Entry = entry;
        }

        public string Path
        {
            get { return m_Entry.FileName; }
        }

        public bool Compressed
        {
            get { return m_Entry.CompressionMethod != CompressionMethod.None; }
        }

        public Stream GetStream()
        {
            return m_Entry.OpenReader();
        }
    }

    /// <summary>Attachments held as a zip archive in <see cref="AttachmentDataBytes"/>, which every change rewrites.</summary>
    public class MessageAttachmentCollection : IMessageAttachmentCollection
    {
        public byte[] AttachmentDataBytes { get; set; }

        private ZipFile Open()
        {
            return AttachmentDataBytes == null ? new ZipFile() : ZipFile.Read(new MemoryStream(AttachmentDataBytes));
        }

        public int Count
        {
            get { return AttachmentDataBytes == null ? 0 : Open().Entries.Count; }
        }

        public IMessageAttachment Add(string path, string data)
        {
            return Add(path, System.Text.Encoding.UTF8.GetBytes(data), true);
        }

        public IMessageAttachment Add(string path, byte[] data, bool shouldCompress)
        {
            var zipFile = Open();
            zipFile.UpdateEntry(path, data).CompressionLevel = shouldCompress ? CompressionLevel.BestCompression : CompressionLevel.None;
            var stream = new MemoryStream();
            zipFile.Save(stream);
            AttachmentDataBytes = stream.ToArray();
            return this[path];
        }

        public IEnumerable<IMessageAttachment> List()
        {
            return Open().Entries.Select(e => new MessageAttachment(e)).ToList();
        }

        public IMessageAttachment this[string path]
        {
            get
            {
                var entry = Open()[path];
                return entry == null ? null : new MessageAttachment(entry);
            }
        }

        public void Import(IMessageAttachmentCollection other)
        {
            if (other.Count == 0) return;
            other.Save();
            foreach (var attachment in other.List())
            {
                var data = new MemoryStream();
                using (var stream = attachment.GetStream())
                    stream.CopyTo(data);
                Add(attachment.Path, data.ToArray(), attachment.Compressed);
            }
        }

        public void Clear()
        {
            AttachmentDataBytes = null;
        }

        public void Save()
        {
        }

        public IEnumerator<IMessageAttachment> GetEnumerator()
        {
            return List().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
