using NorvoDex.Plugin.Services.Abstraction;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// WPF dispatcher adapter for plugin asynchronous workflows.
    /// </summary>
    public sealed class UiDispatcherService : IUiDispatcherService
    {
        /// <summary>
        /// Awaiting lets the dispatcher process queued work at Background priority before the
        /// caller continues, which keeps the UI responsive during long loops.
        /// </summary>
        public async Task YieldBackgroundAsync()
        {
            await Dispatcher.Yield(DispatcherPriority.Background);
        }
    }
}
