/*
 * Holds one shared Unity container; Dialog resolves IDialogService from it on every read, so it
 * must be registered first.
 */
using TeldaVan.Core.Interfaces;
using Unity;

namespace TeldaVan.Core
{
    public static class Injecting
    {
        public static UnityContainer Container = new UnityContainer();
        public static IDialogService Dialog { get { return Container.Resolve<IDialogService>(); } }
    }
}
