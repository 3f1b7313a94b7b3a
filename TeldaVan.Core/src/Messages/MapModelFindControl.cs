/*
 * Pairs a public MapModel field with a public IMapControl field.
 */
using GalaSoft.MvvmLight.Messaging;
using TeldaVan.Core.Utility;
using TeldaVan.Core.Maps;

namespace TeldaVan.Core.Messages
{
    public class MapModelFindControl
    {
        public MapModel Model;

        public IMapControl Control;
    }
}
