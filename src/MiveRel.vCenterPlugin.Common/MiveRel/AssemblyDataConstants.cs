namespace MiveRel;

/// <summary>
/// Defines some global constants that represents assembly data
/// </summary>
internal class AssemblyDataConstants
{
    public const string AssemblyDescription = "";
    public const string AssemblyProduct = "*TODO:";
    public const string AssemblyTitle = "*TODO:";
}
