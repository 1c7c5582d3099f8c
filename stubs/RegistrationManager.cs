// Stand-in for the native registration manager, a licence service that can't be had here. It
// always answers 0: not registered.
namespace SyvoNix
{
    public partial class ManagedKernel
    {
        private static int ainet_RegistrationManagerIsFullVersion()
        {
            return 0;
        }
    }
}
