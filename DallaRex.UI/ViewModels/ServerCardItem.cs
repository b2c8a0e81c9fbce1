/*
 * Wraps one server's fixed connection info and its replaceable live metrics for data binding,
 * along with a refresh flag and a host string that can be masked for streamer mode.
 */
using DallaRex.Core.Models;
using DallaRex.UI.Common;

namespace DallaRex.UI.ViewModels
{
    public class ServerCardItem : ViewModelBase
    {
        private ServerLiveMetrics _metrics;
        private bool _isRefreshing;

        public ServerConnectionInfo Info { get; }
        public ServerLiveMetrics Metrics
        {
            get => _metrics;
            set => SetField(ref _metrics, value);
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetField(ref _isRefreshing, value);
        }

        public ServerCardItem(ServerConnectionInfo info, ServerLiveMetrics metrics)
        {
            Info = info;
            _metrics = metrics;
        }

        public void NotifyChanged()
        {
            // An empty property name tells bindings that every property may have changed, so they
            // all re-read Info and Metrics even without a setter call.
            OnPropertyChanged(string.Empty);
        }

        public string DisplayHost(bool isStreamerMode)
        {
            // In streamer mode a four-part dotted host keeps only its outer parts, so "a.b.c.d"
            // becomes "a.*.*.d". Any other shape, such as "x.y.z", is fully starred.
            if (!isStreamerMode || string.IsNullOrEmpty(Info.Host)) return Info.Host;
            var parts = Info.Host.Split('.');
            if (parts.Length == 4)
                return $"{parts[0]}.*.*.{parts[3]}";
            return "***.***.***.***";
        }
    }
}
