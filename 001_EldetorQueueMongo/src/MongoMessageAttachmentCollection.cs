/*
 * Keeps a message's attachments as entries of a DotNetZip archive whose saved form lives in the
 * MongoMessage's AttachmentBytes. The archive is opened from those bytes only when first needed,
 * and edits change the open archive. Save writes the archive back to AttachmentBytes and
 * AttachmentSize, then drops the cached archive so the next access reloads from the saved bytes.
 * Each edit clears m_SaveHasBeenCalled and sets HasUpdates, and Save and the indexer use these
 * flags to decide whether to write. Stream-backed entries are read only when the archive is saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Connexion.Core;
using Connexion.Core.Interface;
using Connexion.Share;
using Connexion.Share.Interface;
using Ionic.Zip;
using Ionic.Zlib;

namespace Eldetor.Queue.Mongo
{
    public class MongoMessageAttachmentCollection : IMessageAttachmentCollection
    {
        private readonly MongoMessage m_MessageEntity;
        private ZipFile m_ZipFile;
        private bool m_SaveHasBeenCalled;

        public byte[] AttachmentDataBytes
        {
            get { return m_MessageEntity.AttachmentBytes; }
        }

        public bool HasUpdates { get; private set; }

        public int Count
        {
            // Returns 0 without building an archive when none is cached and no bytes are stored;
            // otherwise reading this may open the archive.
            get { return m_ZipFile == null && m_MessageEntity.AttachmentBytes == null ? 0 : ZipFile.Entries.Count; }
        }

        public MongoMessageAttachmentCollection(MongoMessage message)
        {
            m_MessageEntity = message;
            // don't force the state of m_MessageEntity into a zip archive... do it only as needed.
        }

        private ZipFile ZipFile
        {
            // Opened lazily from the current AttachmentBytes; null bytes give a new empty archive.
            get { return m_ZipFile ?? (m_ZipFile = CreateZipFileFromBytes(m_MessageEntity.AttachmentBytes)); }
        }

        private ZipFile CreateZipFileFromBytes(byte[] attachmentDataBytes)
        {
            var zipFile = attachmentDataBytes == null ? new ZipFile() : ZipFile.Read(new MemoryStream(attachmentDataBytes));
            zipFile.ParallelDeflateThreshold = -1; // Disable the parallel compression algorithm in DOTNET ZIP because it forces Encryption and forces the ZIPFile to not be readable when compressing files that are currently open.
            return zipFile;
        }

        public IMessageAttachment Add(string path, Stream data, bool shouldCompress)
        {
            // The opener hands the stream to the archive only when it writes the entry during
            // Save, and the closer then closes it, so data must stay readable until then.
            var entry = ZipFile.UpdateEntry(path, name => data, (name, stream) => stream.Close());
            entry.CompressionLevel = shouldCompress ? CompressionLevel.BestCompression : CompressionLevel.None;
            // Marks the saved bytes as stale, so the next Save or indexer read writes the archive
            // again.
            m_SaveHasBeenCalled = false;
            HasUpdates = true;
            return new MessageAttachment(entry);
        }

        public IMessageAttachment Add(string path, string data)
        {
            var entry = ZipFile.UpdateEntry(path, data);
            entry.CompressionLevel = CompressionLevel.BestCompression;
            m_SaveHasBeenCalled = false;
            HasUpdates = true;
            return new MessageAttachment(entry);
        }

        public IMessageAttachment Add(string path, byte[] data, bool shouldCompress)
        {
            var entry = ZipFile.UpdateEntry(path, data);
            entry.CompressionLevel = shouldCompress ? CompressionLevel.BestCompression : CompressionLevel.None;
            m_SaveHasBeenCalled = false;
            HasUpdates = true;
            return new MessageAttachment(entry);
        }

        public IMessageAttachment AddFile(string pathInContainer, string pathOnDisk, bool shouldCompress)
        {
            // FileShare.ReadWrite allows opening a file that others hold open for writing; the
            // stream stays open until the archive is saved and the closer delegate closes it.
            return Add(pathInContainer, new FileStream(pathOnDisk, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), shouldCompress);
        }

        public IMessageAttachment Serialize(string path, object objectToSerialize)
        {
            // The 64 KB capacity is only a starting size; the memory stream grows as the
            // serializer writes.
            var stream = new StreamWriter(new MemoryStream(65536));
            Serialization.Serialize(objectToSerialize, stream);
            // Flushing moves the writer's buffered text into the memory stream, and rewinding lets
            // the archive read it from the start.
            stream.Flush();
            stream.BaseStream.Seek(0, SeekOrigin.Begin);
            var entry = ZipFile.UpdateEntry(path, stream.BaseStream);
            entry.CompressionLevel = CompressionLevel.BestCompression;
            m_SaveHasBeenCalled = false;
            HasUpdates = true;
            return new MessageAttachment(entry);
        }

        public IEnumerable<IMessageAttachment> List()
        {
            return from e in ZipFile.Entries
                   select new MessageAttachment(e);
        }

        public ICollection<string> Paths
        {
            get { return ZipFile.EntryFileNames; }
        }

        // indexer by path
        public IMessageAttachment this[string path]
        {
            get
            {
                // Saving first writes pending entries into AttachmentBytes and, when it rewrites,
                // drops the cached archive, so the lookup runs on an archive reloaded from the
                // saved bytes.
                if (!m_SaveHasBeenCalled) Save();
                var zipEntry = ZipFile[path];
                return zipEntry == null ? null : new MessageAttachment(zipEntry);
            }
        }

        public void Import(IMessageAttachmentCollection otherMessageAttachmentCollection)
        {
            // An empty source imports nothing and leaves both flags unchanged.
            if (otherMessageAttachmentCollection.Count == 0) return;
            // The other collection is saved first so its bytes and entry streams reflect its
            // current contents.
            otherMessageAttachmentCollection.Save();
            // optimize for empty ZipFiles
            MessageAttachmentCollection otherAttachments;
            // When this archive is empty and the other is a MessageAttachmentCollection, its saved
            // bytes are adopted whole instead of being copied entry by entry.
            if (ZipFile.Entries.Count == 0 && (otherAttachments = otherMessageAttachmentCollection as MessageAttachmentCollection) != null)
            {
                m_MessageEntity.AttachmentBytes = otherAttachments.AttachmentDataBytes;
                // Clearing the cache makes the next ZipFile access open the adopted bytes.
                m_ZipFile = null;
                // load it when needed using ZipFile property
            }
            else
            {
                // copy data from the other ZIPFile
                foreach (var attachment in otherMessageAttachmentCollection.List().ToList())
                {
                    // Each stream is fetched from the other collection only when this archive is
                    // saved, and it is closed afterwards.
                    var entry = ZipFile.UpdateEntry(attachment.Path, name => otherMessageAttachmentCollection[name].GetStream(), (name, stream) => stream.Close());
                    entry.CompressionLevel = attachment.Compressed ? CompressionLevel.BestCompression : CompressionLevel.None;
                }
            }
            m_SaveHasBeenCalled = false;
            HasUpdates = true;
        }

        public bool Remove(string path)
        {
            var entry = ZipFile[path];
            if (entry == null) return false;
            ZipFile.RemoveEntry(entry);
            m_SaveHasBeenCalled = false;
            HasUpdates = true;
            return true;
        }

        public void Clear()
        {
            // With the bytes cleared, the ZipFile getter below creates a new empty archive if none
            // is cached; otherwise the cached archive's entries are removed.
            m_MessageEntity.AttachmentBytes = null;
            m_MessageEntity.AttachmentSize = 0;
            ZipFile.RemoveEntries(ZipFile.Entries);
            m_SaveHasBeenCalled = false;
            HasUpdates = true;
        }

        public void Save()
        {
            // Don't save the data if nothing has changed.
            if (m_SaveHasBeenCalled) return;
            // The flag is set before the checks, so a Save with nothing to write still counts as
            // done until the next edit.
            m_SaveHasBeenCalled = true;

            var zipFile = ZipFile;
            // An empty archive is stored as null bytes and a size of 0 rather than as an empty
            // zip.
            if (zipFile.Entries.Count == 0)
            {
                m_MessageEntity.AttachmentBytes = null;
                m_MessageEntity.AttachmentSize = 0;
            }
            else
            {
                // Don't save the data if nothing has changed.
                if (!HasUpdates) return;

                // Example: a deflated entry of 200,000 bytes is estimated at 50,000, which is
                // below 80,000, so it is saved in memory. A 100,000-byte entry stored without
                // compression is estimated at 100,000 and goes through a temporary file.
                long estimatedSize = EstimateCompressedSize();
                // Should we write directly to the MongoDB message or when the message is in a file?
                if (estimatedSize < 80000)
                {
                    var attachmentDataStream = new MemoryStream(80000);
                    zipFile.Save(attachmentDataStream);
                    m_MessageEntity.AttachmentBytes = attachmentDataStream.ToArray();
                }
                else
                {
                    // DeleteOnClose removes the temporary file when the using block ends, after
                    // its contents have been read into AttachmentBytes.
                    using (var tempFile = new FileStream(Path.GetTempFileName(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose))
                    {
                        zipFile.Save(tempFile);
                        tempFile.Flush();
                        tempFile.Seek(0, SeekOrigin.Begin);
                        var fileSize = tempFile.Length;
                        m_MessageEntity.AttachmentBytes = new byte[fileSize];
                        tempFile.Read(m_MessageEntity.AttachmentBytes, 0, (int)fileSize);
                    }
                }
                // AttachmentSize records the total uncompressed size of all entries, not the
                // length of the saved bytes.
                m_MessageEntity.AttachmentSize = (int)zipFile.Entries.Sum(e => e.UncompressedSize);
                m_ZipFile = null; // load it when needed using ZipFile property
            }
        }

        private long EstimateCompressedSize()
        {
            // Returns 0 without opening an archive when none is cached and no bytes are stored.
            if (m_ZipFile == null && m_MessageEntity.AttachmentBytes == null) return 0;
            long totalSize = 0;
            foreach (var zipEntry in ZipFile.Entries)
            {
                if (zipEntry.InputStream != null)
                {
                    // An entry's pending input stream length is used when present. Otherwise its
                    // recorded uncompressed size is used. Either value is divided by 4 unless the
                    // entry uses no compression.
                    totalSize += zipEntry.CompressionMethod == CompressionMethod.None ? zipEntry.InputStream.Length : zipEntry.InputStream.Length / 4;
                }
                else
                {
                    totalSize += zipEntry.CompressionMethod == CompressionMethod.None ? zipEntry.UncompressedSize : zipEntry.UncompressedSize / 4; // Assume compress utilization is 25% of the total size. This performs the estimate much faster.
                }

            }
            return totalSize;
        }

        public IEnumerator<IMessageAttachment> GetEnumerator()
        {
            // Opens the archive if needed and wraps each entry as a MessageAttachment.
            return ZipFile.Select(entry => new MessageAttachment(entry)).Cast<IMessageAttachment>().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // Reading Count here may open the archive from the stored bytes.
            return string.Format("Attachments={0}", Count);
        }
    }
}
