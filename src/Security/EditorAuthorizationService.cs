/*
 * Lets users in either the CmsEditors or the Administrators role use the assistant.
 */
using System.Security.Claims;

namespace Tiny.AI.Security;

public sealed class EditorAuthorizationService
{
    public static bool CanUseAi(ClaimsPrincipal user)
    {
        return user.IsInRole("CmsEditors") || user.IsInRole("Administrators");
    }
}
