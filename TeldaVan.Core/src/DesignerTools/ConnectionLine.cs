/*
 * Holds an ordered list of WPF points, empty at construction, for one drawn connection line.
 */
using System.Collections.Generic;
using System.Windows;

namespace TeldaVan.Core.DesignerTools
{
    public class ConnectionLine
    {
        public List<Point> Points { get; private set; }

        public ConnectionLine()
        {
            Points = new List<Point>();
        }
    }
}
