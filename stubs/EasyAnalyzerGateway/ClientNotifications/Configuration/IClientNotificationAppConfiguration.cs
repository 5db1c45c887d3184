// Stand-in replacement of the outside EasyAnalyzerGateway library: notification settings.

namespace EasyAnalyzerGateway.ClientNotifications.Configuration
{
    public interface IClientNotificationAppConfiguration
    {
        bool NotificationsEnabled { get; }
        int NotificationsPollingIntervalSeconds { get; }
        string ServerBaseUrl { get; }
        string EquipmentId { get; }
    }
}
