namespace TeldaVan.Core.Diagrams
{
    /// <summary>
    /// Sent when a diagram document closes, so windows working on it (the table chooser) close too.
    /// </summary>
    public class CloseDiagramWindowMessage
    {
        public CloseDiagramWindowMessage(DiagramViewModel diagram)
        {
            Diagram = diagram;
        }

        public DiagramViewModel Diagram;
    }
}
