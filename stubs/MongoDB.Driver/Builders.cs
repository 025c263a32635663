// Stand-in for the MongoDB driver and server: the legacy builders, which write queries, updates, sorts and projections as BSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoDB.Driver
{
    public interface IMongoQuery
    {
    }

    /// <summary>
    /// What every query builder returns; ToBsonDocument() gives the query.
    /// </summary>
    public class QueryDocument : IMongoQuery, IConvertibleToBsonDocument
    {
        private readonly BsonDocument m_Document;

        public QueryDocument(string name, BsonValue value)
        {
            m_Document = new BsonDocument(name, value);
        }

        public BsonDocument ToBsonDocument()
        {
            return m_Document;
        }
    }
}

namespace MongoDB.Driver.Linq
{
    /// <summary>
    /// Nothing is called here, but a using line needs the namespace, and a namespace holds a type.
    /// </summary>
    internal static class Placeholder
    {
    }
}

namespace MongoDB.Driver.Builders
{
    public static class Query
    {
        public static QueryDocument And(params IMongoQuery[] queries)
        {
            return new QueryDocument("$and", new BsonArray(queries.Select(q => q.ToBsonDocument())));
        }

        /// <summary>
        /// The class map of the lambda's parameter type (members of base classes included) names the
        /// element and its serializer.
        /// </summary>
        internal static BsonMemberMap Map(LambdaExpression member)
        {
            var name = ((MemberExpression)(member.Body is UnaryExpression convert ? convert.Operand : member.Body)).Member.Name;
            return BsonClassMap.LookupClassMap(member.Parameters[0].Type).AllMemberMaps.First(m => m.MemberName == name);
        }

        internal static QueryDocument Condition(LambdaExpression member, string op, BsonValue value)
        {
            return new QueryDocument(Map(member).ElementName, new BsonDocument(op, value));
        }

        internal static BsonValue Value(LambdaExpression member, object value)
        {
            return Map(member).GetSerializer().ToBsonValue(value);
        }
    }

    public static class Query<T>
    {
        public static QueryDocument EQ<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            // Writes { field: { $eq: value } }, while the legacy driver's Query.EQ writes the bare
            // { field: value }. Server.Matches in this stub reads both forms as equality.
            return Query.Condition(member, "$eq", Query.Value(member, value));
        }

        public static QueryDocument NE<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Query.Condition(member, "$ne", Query.Value(member, value));
        }

        public static QueryDocument GT<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Query.Condition(member, "$gt", Query.Value(member, value));
        }

        public static QueryDocument GTE<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Query.Condition(member, "$gte", Query.Value(member, value));
        }

        public static QueryDocument LT<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Query.Condition(member, "$lt", Query.Value(member, value));
        }

        public static QueryDocument LTE<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Query.Condition(member, "$lte", Query.Value(member, value));
        }

        public static QueryDocument In<TMember>(Expression<Func<T, TMember>> member, IEnumerable<TMember> values)
        {
            return Query.Condition(member, "$in", new BsonArray(values.Select(v => Query.Value(member, v))));
        }

        public static QueryDocument Exists<TMember>(Expression<Func<T, TMember>> member)
        {
            return Query.Condition(member, "$exists", true);
        }

        public static QueryDocument Matches(Expression<Func<T, string>> member, BsonRegularExpression regex)
        {
            return Query.Condition(member, "$regex", regex);
        }

        /// <summary>
        /// Matches when one element of the array satisfies every condition that the builder makes.
        /// </summary>
        public static QueryDocument ElemMatch<TValue>(Expression<Func<T, IEnumerable<TValue>>> member, Func<QueryBuilder<TValue>, IMongoQuery> conditions)
        {
            return Query.Condition(member, "$elemMatch", conditions(new QueryBuilder<TValue>()).ToBsonDocument());
        }
    }

    public class QueryBuilder<T>
    {
        public QueryDocument And(IEnumerable<IMongoQuery> queries)
        {
            return Query.And(queries.ToArray());
        }

        public QueryDocument And(params IMongoQuery[] queries)
        {
            return Query.And(queries);
        }

        public QueryDocument EQ<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Query<T>.EQ(member, value);
        }

        public QueryDocument Matches(Expression<Func<T, string>> member, BsonRegularExpression regex)
        {
            return Query<T>.Matches(member, regex);
        }
    }

    /// <summary>
    /// Each call adds to this update in place and returns it.
    /// </summary>
    public class UpdateBuilder<T> : IConvertibleToBsonDocument
    {
        private readonly BsonDocument m_Document = new BsonDocument();

        public UpdateBuilder<T> Set<TMember>(Expression<Func<T, TMember>> member, TMember value)
        {
            return Put("$set", Query.Map(member).ElementName, Query.Value(member, value));
        }

        public UpdateBuilder<T> CurrentDate<TMember>(Expression<Func<T, TMember>> member)
        {
            return Put("$currentDate", Query.Map(member).ElementName, true);
        }

        private UpdateBuilder<T> Put(string op, string name, BsonValue value)
        {
            if (!m_Document.Contains(op))
                m_Document.Add(op, new BsonDocument());
            m_Document[op].AsBsonDocument.Set(name, value);
            return this;
        }

        public BsonDocument ToBsonDocument()
        {
            return m_Document;
        }
    }

    public static class SortBy<T>
    {
        /// <summary>
        /// Returns a one-field BsonDocument that cannot be chained. The legacy driver's
        /// SortBy&lt;T&gt; instead returns a SortByBuilder&lt;T&gt;, whose Ascending and Descending
        /// calls add further keys.
        /// </summary>
        public static BsonDocument Ascending<TMember>(Expression<Func<T, TMember>> member)
        {
            return new BsonDocument(Query.Map(member).ElementName, 1);
        }

        public static BsonDocument Descending<TMember>(Expression<Func<T, TMember>> member)
        {
            return new BsonDocument(Query.Map(member).ElementName, -1);
        }
    }

    public static class Fields<T>
    {
        public static BsonDocument Include<TMember>(Expression<Func<T, TMember>> member)
        {
            return new BsonDocument(Query.Map(member).ElementName, 1);
        }
    }
}
