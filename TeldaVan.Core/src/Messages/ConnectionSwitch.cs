/*
 * Member-less class; receivers can only act on the type itself.
 */
namespace TeldaVan.Core.Messages
{
    public class ConnectionSwitch
    {
    }
}
