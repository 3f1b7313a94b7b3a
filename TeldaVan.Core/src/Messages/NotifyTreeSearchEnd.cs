/*
 * Has no members, so only its type distinguishes it.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;


namespace TeldaVan.Core.Messages
{
    public class NotifyTreeSearchEnd
    {
    }
}
