/*
 * Two small DTOs: one names the vCenter of a datastore, the other names the volume used to create
 * one.
 */
using LanroLia.DTO;

namespace MiveRel.vCenter.Utils.DTO;

public class DtoDatastore : DtoBase
{
    public string VCenterName { get; set; }
}

public class DtoDatastoreCreateConfig : DtoBase
{
    public string VolumeName { get; set; }
}
