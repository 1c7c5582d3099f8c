// Stand-in for the WPF licence dialog, which doesn't run here: it shows nothing and registers
// nothing.
namespace BelsaTra.Tormera
{
    internal static class LicenseDialog
    {
        internal static void Show(bool onAppStart)
        {
        }
    }
}
