// .NET 5+ members that the Polyfill package does not supply on net48, compiled for net48 only:
// SocketsHttpHandler (as HttpClientHandler, which keeps AllowAutoRedirect) and
// Application.SetHighDpiMode, which does nothing here.
#if NETFRAMEWORK
namespace System.Net.Http
{
    internal sealed class SocketsHttpHandler : HttpClientHandler;
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class Net48
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
        }
    }
}
#endif
