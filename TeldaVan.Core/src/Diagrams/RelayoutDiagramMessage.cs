namespace TeldaVan.Core.Diagrams
{
    /// <summary>
    /// Asks the view of Diagram to arrange its tables again, once their sizes are known.
    /// </summary>
    public class RelayoutDiagramMessage
    {
        public RelayoutDiagramMessage(DiagramViewModel diagram)
        {
            Diagram = diagram;
        }

        public DiagramViewModel Diagram;
    }
}
