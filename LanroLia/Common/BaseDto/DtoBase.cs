namespace LanroLia.DTO
{
    /// <summary>Base of the platform data transfer objects: identified by <see cref="Uid" />.</summary>
    public class DtoBase
    {
        public virtual string Uid { get; set; }
    }
}
