/*
 * Empty type with no members; only its type carries meaning.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;


namespace TeldaVan.Core.Messages
{
    public class SettingsChanged
    {
    }
}
