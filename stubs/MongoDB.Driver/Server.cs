// Stand-in for the MongoDB driver and server: how the server matches, updates, sorts and projects BSON documents.
using System;
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.Driver
{
    internal static class Server
    {
        /// <summary>
        /// A field's value is a document of operators, or else a value that the field must equal.
        /// </summary>
        public static bool Matches(BsonDocument document, BsonDocument query)
        {
            foreach (var e in query)
            {
                if (e.Name == "$and")
                {
                    if (!e.Value.AsBsonArray.All(q => Matches(document, q.AsBsonDocument)))
                        return false;
                    continue;
                }
                var conditions = e.Value is BsonDocument c && c.ElementCount > 0 && c.GetElement(0).Name[0] == '$' ? c : new BsonDocument("$eq", e.Value);
                if (!conditions.All(o => Test(document.GetValue(e.Name, null), o.Name, o.Value)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A missing field is null. On an array, $eq, $in, the comparisons and $regex hold when any
        /// element or the whole array satisfies them; comparisons hold only between values of one type.
        /// </summary>
        private static bool Test(BsonValue value, string op, BsonValue argument)
        {
            switch (op)
            {
                case "$exists":
                    return (value != null) == argument.ToBoolean();
                case "$ne":
                    return !Test(value, "$eq", argument);
                case "$in":
                    return argument.AsBsonArray.Contains(value ?? BsonNull.Value) || value is BsonArray values && values.Any(argument.AsBsonArray.Contains);
                case "$elemMatch":
                    return value is BsonArray elements && elements.Any(x => x is BsonDocument d && Matches(d, argument.AsBsonDocument));
            }
            if (value is BsonArray array && array.Any(x => Test(x, op, argument)))
                return true;
            value = value ?? BsonNull.Value;
            var order = value.CompareTo(argument);
            var comparable = value.BsonType == argument.BsonType || value.IsNumeric && argument.IsNumeric;
            switch (op)
            {
                case "$eq":
                    return order == 0;
                case "$gt":
                    return comparable && order > 0;
                case "$gte":
                    return comparable && order >= 0;
                case "$lt":
                    return comparable && order < 0;
                case "$lte":
                    return comparable && order <= 0;
                case "$regex":
                    return value.IsString && argument.AsBsonRegularExpression.ToRegex().IsMatch(value.AsString);
            }
            throw new NotSupportedException(op);
        }

        /// <summary>
        /// Applies $set and $currentDate (a BSON date); true when a value changed.
        /// </summary>
        public static bool Update(BsonDocument document, BsonDocument update)
        {
            var changed = false;
            foreach (var op in update)
                foreach (var field in op.Value.AsBsonDocument)
                {
                    var value = op.Name == "$set" ? field.Value : op.Name == "$currentDate" ? new BsonDateTime(DateTime.UtcNow) : throw new NotSupportedException(op.Name);
                    if (!value.Equals(document.GetValue(field.Name, null)))
                    {
                        document[field.Name] = value;
                        changed = true;
                    }
                }
            return changed;
        }

        public static int Compare(BsonDocument a, BsonDocument b, BsonDocument sort)
        {
            return sort.Select(s => a.GetValue(s.Name, BsonNull.Value).CompareTo(b.GetValue(s.Name, BsonNull.Value)) * s.Value.ToInt32()).FirstOrDefault(c => c != 0);
        }

        /// <summary>
        /// An inclusion keeps the named fields and _id unless _id is excluded; an exclusion keeps the others.
        /// </summary>
        public static BsonDocument Project(BsonDocument document, BsonDocument projection)
        {
            if (projection == null)
                return document;
            var include = projection.Any(p => p.Value.ToBoolean());
            return new BsonDocument(document.Where(e => projection.Contains(e.Name) ? projection[e.Name].ToBoolean() : !include || e.Name == "_id"));
        }
    }
}
