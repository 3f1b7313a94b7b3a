/*
 * Holds a FastWpfGrid IFastGridModel reference in its Model field.
 */
using GalaSoft.MvvmLight.Messaging;
using FastWpfGrid;
using TeldaVan.Core.Utility;

namespace TeldaVan.Core.Messages
{
    public class ScrollToLastRecord
    {
        public IFastGridModel Model;
    }
}
