using System.Windows;

namespace TeldaVan.Behaviours
{
    /// <summary>
    /// Walks the visual tree.
    /// </summary>
    public static class VisualTreeExtensions
    {
        /// <summary>
        /// The nearest visual ancestor of the given type, the element itself included; null if none.
        /// </summary>
        public static T GetVisualAncestor<T>(this DependencyObject element) where T : DependencyObject
        {
            return ListViewBehaviour.VisualUpwardSearch<T>(element);
        }
    }
}
