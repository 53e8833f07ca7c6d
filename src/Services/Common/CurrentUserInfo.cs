/*
 * Reads the identity of the account running the process: the SID and account name come from
 * WindowsIdentity, while the display name and UPN come from GetUserNameEx, where a failed call
 * yields null.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace DevCertManager.Services.Common;

/// <summary>
/// The current user's identity, for the UPN and the SID extension of the user certificates.
/// </summary>
internal sealed record CurrentUserInfo(
    SecurityIdentifier Sid,
    string? UserPrincipalName,
    string? DisplayName,
    string? AccountName)
{
    private const int NameDisplay = 3;
    private const int NameUserPrincipal = 8;

    [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserNameEx(int nameFormat, StringBuilder userName, ref uint userNameSize);

    public static CurrentUserInfo Load()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A missing or whitespace display name falls back to Environment.UserName, so DisplayName
        // is filled even when the UPN is null.
        var displayName = GetUserName(NameDisplay);
        return new CurrentUserInfo(
            identity.User!,
            GetUserName(NameUserPrincipal),
            string.IsNullOrWhiteSpace(displayName) ? Environment.UserName : displayName,
            identity.Name);
    }

    private static string? GetUserName(int format)
    {
        // The buffer holds 256 characters, and any call that fails, including one whose name would
        // not fit, returns null.
        uint size = 256;
        var builder = new StringBuilder((int)size);
        return GetUserNameEx(format, builder, ref size) ? builder.ToString() : null;
    }
}
