/*
 * Serialization surrogate with a name and a type name that decides, per streaming context, whether
 * to filter a property.
 */
using System.Runtime.Serialization;

namespace RalmeNex.Serialization
{
    public interface IJSDSerializationSurrogate : ISerializationSurrogate
    {
        string Name { get; }
        string TypeName { get; }
        bool ShouldFilterProperty(System.Runtime.Serialization.StreamingContext context, WELROZOAttributeState prop);
    }
}
