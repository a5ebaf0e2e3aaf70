/*
 * Holds the signed-in user's id, email, name and optional picture URL, set only at creation and
 * copied field by field from the /user/me response by From.
 */
using SelvoTro.Services.REST;

namespace SelvoTro.Services.Auth;

/// <summary>The signed-in user, as GET /user/me returns it.</summary>
public sealed class AuthUser
{
    public int Id { get; init; }
    public string Email { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? ProfileImageUrl { get; init; }

    public static AuthUser From(UserResponseDto u) =>
        new() { Id = u.Id, Email = u.Email, Name = u.Name, ProfileImageUrl = u.ProfileImageUrl };
}
