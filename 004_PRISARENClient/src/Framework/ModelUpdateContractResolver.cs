/*
 * JSON resolver for filling existing models; it ignores [Serializable], so public members are used
 * rather than fields.
 */
using Newtonsoft.Json.Serialization;

namespace PRISAREN.Client.Framework
{
    public class ModelUpdateContractResolver : DefaultContractResolver
    {
        public ModelUpdateContractResolver()
        {
            IgnoreSerializableAttribute = true;
        }
    }
}
