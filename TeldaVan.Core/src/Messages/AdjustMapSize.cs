/*
 * Message type holding one OxyPlot PlotModel in its public Model field.
 */
using OxyPlot;

namespace TeldaVan.Core.Messages
{
    public class AdjustMapSize
    {
        public PlotModel Model;
    }
}
