// Stand-in for Prism.Forms (not served here): the container of the running application.
namespace Prism.Ioc
{
    public static class ContainerLocator
    {
        public static IContainerProvider Container { get; private set; }

        internal static void SetContainer(IContainerProvider container)
        {
            Container = container;
        }
    }
}
