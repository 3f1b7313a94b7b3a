/*
 * Holds one MapViewModel reference in its public Model field.
 */
using GalaSoft.MvvmLight.Messaging;
using FastWpfGrid;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Maps;

namespace TeldaVan.Core.Messages
{
    public class ReloadTextMarkers
    {
        public MapViewModel Model;
    }
}
