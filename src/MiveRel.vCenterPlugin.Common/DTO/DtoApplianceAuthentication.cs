/*
 * Carries the certificate thumbprint and IP that an appliance request was authenticated with.
 */
namespace MiveRel.vCenterPlugin.Common.DTO
{
    using LanroLia.DTO;

    public class DtoApplianceAuthentication : DtoBase
    {
        public string Thumbprint { get; set; }

        public string Ip { get; set; }
    }
}
