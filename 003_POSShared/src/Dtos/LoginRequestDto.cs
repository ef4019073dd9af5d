/*
 * The user name and password sent for a login attempt.
 */
namespace POS.Shared.Dtos;

public class LoginRequestDto
{
    public string Password { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}
