/*
 * Two registry view names, Wow64 and Wow6432, as a plain enum.
 */
using Microsoft.Win32;

namespace TeldaVan
{
    public enum RegistryHive
    {
        Wow64,
        Wow6432
    }
}
