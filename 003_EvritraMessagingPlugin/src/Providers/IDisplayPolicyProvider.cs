/*
 * Validates a display category by name and selects the policy fields currently active for it.
 */
using PluginUtilities;

namespace Evritra.MessagingPlugin.Providers
{
    public interface IDisplayPolicyProvider
    {
        DisplayPolicyFields GetActiveDisplayPolicyFields(DisplayCategory displayCategory);

        bool IsValidDisplayCategory(string category, out DisplayCategory displayCategory);
    }
}
