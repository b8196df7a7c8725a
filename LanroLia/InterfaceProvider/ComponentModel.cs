/*
 * Immutable descriptors of a platform component: ComponentInfo wraps its uid string in a
 * ComponentUid when it is constructed and keeps type, name and description as read-only values.
 * ComponentUid prints as its raw string.
 */
namespace LanroLia.Common.ComponentModel
{
    /// <summary>The identity of a platform component or plugin.</summary>
    public class ComponentUid
    {
        public ComponentUid(string uid)
        {
            Uid = uid;
        }

        public string Uid { get; }

        public override string ToString() => Uid;
    }

    /// <summary>Describes a platform component.</summary>
    public class ComponentInfo
    {
        public ComponentInfo(string uid, string type, string name, string description)
        {
            Uid = new ComponentUid(uid);
            Type = type;
            Name = name;
            Description = description;
        }

        public ComponentUid Uid { get; }
        public string Type { get; }
        public string Name { get; }
        public string Description { get; }
    }
}
