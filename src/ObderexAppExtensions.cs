using System;
using ValroVan.Obderex;

namespace ValroVan 
{
    public static class ObderexAppExtensions
    {
        public static bool IsSocioInRegola(this UserProfile userProfile) 
        {
            if (userProfile != null)
            {
                // Null metadata or a missing "obderex_socioInRegola" key counts as not in good
                // standing, so the method never throws on incomplete profiles.
                if (userProfile.Metadata?.ContainsKey("obderex_socioInRegola") == true)
                {
                    // Only the exact text "true", ignoring case, passes; a null value, "1" or
                    // "yes" returns false.
                    return userProfile.Metadata["obderex_socioInRegola"]?.Equals("true", StringComparison.CurrentCultureIgnoreCase) == true;
                }
            }

            return false;
        }

        public static ObderexLoginManager AsObderexLoginManager(this ILoginManager loginManager)
        {
            // Returns null rather than throwing when the manager is some other login manager type.
            return loginManager as ObderexLoginManager;
        }
    }
}
