using System;
using System.Security.Principal;

namespace PluginUtilities
{
    public static class UserIdentity
    {
        private static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// The user's SID string, as identity.User.Value gives it on Windows. Mono does not
        /// implement WindowsIdentity.User; there the identity's token is the Unix uid, so root gets
        /// LocalSystem's SID (S-1-5-18, as IsSystem says) and any other user the SID form of its
        /// uid (S-1-22-1-uid), stable for the same user.
        /// </summary>
        public static string GetSid(WindowsIdentity identity)
        {
            if (!IsMono)
            {
                return identity?.User?.Value;
            }
            if (identity == null)
            {
                return null;
            }
            long uid = identity.Token.ToInt64();
            return uid == 0 ? "S-1-5-18" : "S-1-22-1-" + uid;
        }
    }
}
