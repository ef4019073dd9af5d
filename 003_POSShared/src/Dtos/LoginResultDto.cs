/*
 * Result of a login attempt: a success flag, a message, a session token, an expiry time and an
 * optional user.
 */
namespace POS.Shared.Dtos;

public class LoginResultDto
{
    public DateTime ExpiresAt { get; set; }
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public string SessionToken { get; set; } = string.Empty;
    public AuthUserDto? User { get; set; }
}
