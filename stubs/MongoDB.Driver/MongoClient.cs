// Stand-in for the MongoDB driver and server: client, database and collection over BSON documents held in the process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoDB.Driver
{
    public class MongoClient
    {
        /// <summary>
        /// Runs the server's side of each call on the thread pool, queued behind the work already waiting (not on the
        /// calling thread's own queue, where a busy caller would keep others waiting), so that every call completes
        /// later and in turn, as a server round trip does.
        /// </summary>
        internal static readonly TaskFactory s_RoundTrips = new TaskFactory(CancellationToken.None, TaskCreationOptions.PreferFairness, TaskContinuationOptions.None, TaskScheduler.Default);

        private static readonly ConcurrentDictionary<string, List<BsonDocument>> s_Collections = new ConcurrentDictionary<string, List<BsonDocument>>();
        private readonly string m_Server;

        /// <summary>
        /// Takes "mongodb://host:port"; every client of the process with the same host and port
        /// sees the same databases. Options after the address are ignored.
        /// </summary>
        public MongoClient(string connectionString)
        {
            m_Server = new Uri(connectionString).Authority;
        }

        public IMongoDatabase GetDatabase(string name)
        {
            return new MongoDatabase(m_Server + "/" + name);
        }

        private class MongoDatabase : IMongoDatabase
        {
            private readonly string m_Path;

            public MongoDatabase(string path)
            {
                m_Path = path;
            }

            public IMongoCollection<T> GetCollection<T>(string name)
            {
                return new MongoCollection<T>(name, s_Collections.GetOrAdd(m_Path + "." + name, _ => new List<BsonDocument>()));
            }

            public Task DropCollectionAsync(string name)
            {
                return s_RoundTrips.StartNew(() =>
                {
                    if (s_Collections.TryGetValue(m_Path + "." + name, out var documents))
                        lock (documents)
                            documents.Clear();
                });
            }
        }
    }

    public interface IMongoDatabase
    {
        IMongoCollection<T> GetCollection<T>(string name);

        Task DropCollectionAsync(string name);
    }

    public interface IMongoCollection<T>
    {
        CollectionNamespace CollectionNamespace { get; }

        FindFluent<T, T> Find(object filter);

        Task<long> CountAsync(object filter);

        Task InsertManyAsync(IEnumerable<T> documents);

        Task DeleteManyAsync(object filter);

        Task<UpdateResult> UpdateManyAsync(object filter, object update);

        Task BulkWriteAsync(IEnumerable<WriteModel<T>> requests, BulkWriteOptions options);
    }

    public class CollectionNamespace
    {
        public string CollectionName { get; set; }
    }

    public class UpdateResult
    {
        public long ModifiedCount { get; set; }
    }

    /// <summary>
    /// Unordered or not, every model is applied.
    /// </summary>
    public class BulkWriteOptions
    {
        public bool IsOrdered { get; set; }
    }

    public abstract class WriteModel<T>
    {
        internal readonly object m_Filter;
        internal readonly object m_Update;
        internal readonly bool m_Many;

        internal WriteModel(object filter, object update, bool many)
        {
            m_Filter = filter;
            m_Update = update;
            m_Many = many;
        }
    }

    public class DeleteManyModel<T> : WriteModel<T>
    {
        public DeleteManyModel(object filter) : base(filter, null, true)
        {
        }
    }

    public class UpdateManyModel<T> : WriteModel<T>
    {
        public UpdateManyModel(object filter, object update) : base(filter, update, true)
        {
        }
    }

    public class UpdateOneModel<T> : WriteModel<T>
    {
        public UpdateOneModel(object filter, object update) : base(filter, update, false)
        {
        }
    }

    internal class MongoCollection<T> : IMongoCollection<T>
    {
        private readonly List<BsonDocument> m_Documents;

        public MongoCollection(string name, List<BsonDocument> documents)
        {
            CollectionNamespace = new CollectionNamespace { CollectionName = name };
            m_Documents = documents;
        }

        public CollectionNamespace CollectionNamespace { get; private set; }

        public FindFluent<T, T> Find(object filter)
        {
            return new FindFluent<T, T>(this, filter.ToBsonDocument(), null);
        }

        public Task<long> CountAsync(object filter)
        {
            var query = filter.ToBsonDocument();
            return MongoClient.s_RoundTrips.StartNew(() =>
            {
                lock (m_Documents)
                    return (long)m_Documents.Count(d => Server.Matches(d, query));
            });
        }

        /// <summary>
        /// A document whose id is an empty ObjectId gets a new one, written back to the document.
        /// </summary>
        public Task InsertManyAsync(IEnumerable<T> documents)
        {
            var id = BsonClassMap.LookupClassMap(typeof(T)).IdMemberMap;
            var added = new List<BsonDocument>();
            foreach (var document in documents)
            {
                if (ObjectId.Empty.Equals(id.Getter(document)))
                    id.Setter(document, ObjectId.GenerateNewId());
                // Stores the document even when its _id is already in the collection, whereas a
                // MongoDB server rejects such an insert with a duplicate key error.
                added.Add(document.ToBsonDocument());
            }
            return MongoClient.s_RoundTrips.StartNew(() =>
            {
                lock (m_Documents)
                    m_Documents.AddRange(added);
            });
        }

        public Task DeleteManyAsync(object filter)
        {
            return MongoClient.s_RoundTrips.StartNew(() => Write(filter, null, true));
        }

        public Task<UpdateResult> UpdateManyAsync(object filter, object update)
        {
            return MongoClient.s_RoundTrips.StartNew(() => new UpdateResult { ModifiedCount = Write(filter, update, true) });
        }

        public Task BulkWriteAsync(IEnumerable<WriteModel<T>> requests, BulkWriteOptions options)
        {
            return MongoClient.s_RoundTrips.StartNew(() =>
            {
                foreach (var request in requests)
                    Write(request.m_Filter, request.m_Update, request.m_Many);
            });
        }

        /// <summary>
        /// Deletes the matches when there is no update; otherwise updates them (or the first) and
        /// counts those that changed.
        /// </summary>
        private long Write(object filter, object update, bool many)
        {
            var query = filter.ToBsonDocument();
            lock (m_Documents)
            {
                if (update == null)
                    return m_Documents.RemoveAll(d => Server.Matches(d, query));
                long modified = 0;
                foreach (var document in m_Documents.Where(d => Server.Matches(d, query)).Take(many ? int.MaxValue : 1))
                    if (Server.Update(document, update.ToBsonDocument()))
                        modified++;
                return modified;
            }
        }

        internal List<TResult> Read<TResult>(BsonDocument filter, BsonDocument sort, BsonDocument projection, int? skip, int? limit)
        {
            lock (m_Documents)
            {
                var found = m_Documents.Where(d => Server.Matches(d, filter));
                if (sort != null)
                    found = found.OrderBy(d => d, Comparer<BsonDocument>.Create((a, b) => Server.Compare(a, b, sort)));
                found = found.Skip(skip ?? 0);
                // A negative limit returns every match here, while MongoDB treats a negative limit
                // as a single batch of at most its absolute value.
                if (limit > 0)
                    found = found.Take(limit.Value);
                return found.Select(d => BsonSerializer.Deserialize<TResult>(Server.Project(d, projection))).ToList();
            }
        }
    }

    /// <summary>
    /// A find; Sort, Skip and Limit set it in place, Projection gives a find of another result type.
    /// </summary>
    public class FindFluent<TDocument, TProjection>
    {
        private readonly MongoCollection<TDocument> m_Collection;
        private readonly BsonDocument m_Filter;
        private readonly BsonDocument m_Projection;
        private BsonDocument m_Sort;
        private int? m_Skip;
        private int? m_Limit;

        internal FindFluent(MongoCollection<TDocument> collection, BsonDocument filter, BsonDocument projection)
        {
            m_Collection = collection;
            m_Filter = filter;
            m_Projection = projection;
        }

        public FindFluent<TDocument, TProjection> Sort(object sort)
        {
            m_Sort = sort.ToBsonDocument();
            return this;
        }

        public FindFluent<TDocument, TProjection> Skip(int? skip)
        {
            m_Skip = skip;
            return this;
        }

        public FindFluent<TDocument, TProjection> Limit(int? limit)
        {
            m_Limit = limit;
            return this;
        }

        public FindFluent<TDocument, TResult> Projection<TResult>(object projection)
        {
            return new FindFluent<TDocument, TResult>(m_Collection, m_Filter, projection.ToBsonDocument()) { m_Sort = m_Sort, m_Skip = m_Skip, m_Limit = m_Limit };
        }

        public Task<List<TProjection>> ToListAsync()
        {
            return MongoClient.s_RoundTrips.StartNew(() => m_Collection.Read<TProjection>(m_Filter, m_Sort, m_Projection, m_Skip, m_Limit));
        }

        public Task<TProjection> FirstOrDefaultAsync()
        {
            return MongoClient.s_RoundTrips.StartNew(() => m_Collection.Read<TProjection>(m_Filter, m_Sort, m_Projection, m_Skip, 1).FirstOrDefault());
        }

        public Task<TProjection> FirstAsync()
        {
            return MongoClient.s_RoundTrips.StartNew(() => m_Collection.Read<TProjection>(m_Filter, m_Sort, m_Projection, m_Skip, 1).First());
        }
    }
}
