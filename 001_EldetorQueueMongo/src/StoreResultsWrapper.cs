using MongoDB.Bson;
using MongoDB.Driver.Builders;

namespace Eldetor.Queue.Mongo
{
    /// <summary>
    /// Class StoreResultsWrapper.
    /// </summary>
    public class StoreResultsWrapper
    {
        /// <summary>
		/// Constructor
		/// </summary>
		/// <param name="objectId">The unique ID, BSON type ObjectId of the message</param>
		/// <param name="updateBuilder">MongoDB UpdateBuilder</param>
        public StoreResultsWrapper(ObjectId objectId, UpdateBuilder<MongoMessage> updateBuilder)
        {
			// The update is only held here, not applied; whoever applies it must target the
			// message with this ObjectId, or the instructions land on another document or none.
			ObjectId = objectId;
            // Null is not rejected, so readers must check before use.
            UpdateBuilder = updateBuilder;
        }

        /// <summary>
        /// Gets the unique ID, BSON type ObjectId of the message.
        /// </summary>
        /// <value>The object id.</value>
        public ObjectId ObjectId { get; private set; }

		/// <summary>
		/// Gets the MongoDB UpdateBuilder.
		/// </summary>
		/// <value>The update builder.</value>
        public UpdateBuilder<MongoMessage> UpdateBuilder { get; private set; }
    }
}
