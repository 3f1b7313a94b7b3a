/*
 * Carries no data; receivers can tell it apart only by type.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;


namespace TeldaVan.Core.Messages
{
    public class NotifyTreeSearchStart
    {
    }
}
