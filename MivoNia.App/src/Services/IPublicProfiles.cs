using MivoNia.Cloud.Client;

namespace MivoNia.App.Services;

/// <summary>Публичный каталог профилей облака: состав объекта спрашивает профиль найденного модуля.</summary>
public interface IPublicProfiles
{
    bool IsSignedIn { get; }

    Task<PublicProfileResponse> PublicProfileAsync(PublicProfileRequest request, CancellationToken token = default);
}
