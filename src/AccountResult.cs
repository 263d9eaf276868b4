/*
 * Bundles a username and a password into one immutable value.
 */
namespace IxteBex
{
    /// <summary>
    /// As a record, two instances with equal strings compare equal.
    /// </summary>
    public sealed record AccountResult(string Username, string Password);

    /// <summary>Режим окна аккаунта.</summary>
    public enum AccountMode { Add, ChangePassword }
}
