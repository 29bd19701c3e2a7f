using System.Runtime.CompilerServices;

namespace ScreenRecorder.Tests;

internal static class ThreadPoolSetup
{
    // The test host keeps some pool threads busy; the encoder's deferred sample requests run on the
    // pool, and waiting out the pool's slow thread injection stalls the transcoder long enough for
    // the audio queue to drop samples.
    [ModuleInitializer]
    internal static void Init() => ThreadPool.SetMinThreads(16, 16);
}
