/*
 * Declares an empty class whose constructor takes no arguments and does nothing.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Debug = System.Diagnostics.Debug;

namespace MongoPerfTest
{
    public class PipelineTest
    {
        public PipelineTest()
        {
        }
    }
}
