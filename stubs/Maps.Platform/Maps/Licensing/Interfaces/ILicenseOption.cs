// Stand-in for the licensing library's licence option: names one licensed feature.
namespace Maps.Licensing.Interfaces
{
    public interface ILicenseOption
    {
        LicenseOptionName LicenseName { get; }
    }
}
