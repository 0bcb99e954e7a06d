namespace TORTELIO.Pages.Service.Auth;

/// <summary>
/// Profile from the Solnolix service; every field may be absent, including Id.
/// </summary>
public sealed class Ks24UserProfile
{
    public long? Id { get; init; }

    public string Email { get; init; }

    public string DisplayName { get; init; }

    public string AvatarPath { get; init; }

    public string CustomerTitle { get; init; }

    public string Culture { get; init; }
}
