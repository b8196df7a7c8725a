namespace LanroLia.Common.Services
{
    /// <summary>Authorization of the platform; each web host binds it to its services on start.</summary>
    public interface IAuthorizationService
    {
        void Initialize(IServiceProvider services);
    }
}
