using System.Runtime.Serialization;

namespace LanroLia.DTO
{
    /// <summary>A named string value kept in the persist storage; its name is its id.</summary>
    [DataContract]
    public class DtoNamedParameter : DtoBase
    {
        public DtoNamedParameter()
        {
        }

        public DtoNamedParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public override string Uid
        {
            get => Name;
            set => Name = value;
        }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
