/*
 * Renames serialized members after the Name of their DataMember attribute and leaves every other
 * part of the contract to the default Newtonsoft resolver. JsonSerializationHelper uses it in its
 * shared settings.
 */
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LanroLia.Utils.Serialization
{
    /// <summary>Newtonsoft contract resolver that names members by their [DataMember(Name)] also outside a [DataContract].</summary>
    public class DataMemberContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            var dataMember = member.GetCustomAttribute<DataMemberAttribute>();
            // A JsonProperty name takes precedence. The DataMember name is applied only when it is
            // non-empty and JsonProperty is absent or has no PropertyName.
            if (!string.IsNullOrEmpty(dataMember?.Name) && member.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName == null)
            {
                property.PropertyName = dataMember.Name;
            }

            return property;
        }
    }
}
