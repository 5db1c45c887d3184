/*
 * Runs the notification poller inside SelvarenAdapterServices against a TestHttpServer whose
 * answers are set per path. It checks that notifications are stored and raised once per id, and
 * that a disabled poller sends no request. StoredCount reads the selvaren_client_notifications
 * table directly, so it depends on that table name.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using Selvaren.Services;
using Xunit;

namespace Selvaren.Tests
{
    public class NotificationTests
    {
        private static long StoredCount(SelvarenAdapterServices services)
        {
            using (var connection = services.Database.GetConnection())
            using (var command = new SQLiteCommand("SELECT COUNT(*) FROM selvaren_client_notifications;", connection))
                return (long)command.ExecuteScalar();
        }

        [Fact]
        public async Task Each_notification_is_stored_and_shown_once()
        {
            using (var server = new TestHttpServer())
            using (var services = new SelvarenAdapterServices(TestSupport.Config(server.BaseUrl)))
            {
                var shown = new List<string>();
                // Notifications can arrive on a thread other than the test's, so the list is only
                // touched under its lock.
                services.Notifications.NotificationReceived += (s, m) => { lock (shown) shown.Add(m); };
                server.Responses["/api/notifications"] = Tuple.Create(200, "[{\"Id\":1,\"Message\":\"Обновление\"}]");
                services.Notifications.Start();
                Assert.True(await TestSupport.WaitUntil(() => { lock (shown) return shown.Count == 1; }));

                // The second answer repeats id 1 and adds id 2. Id 1 is already stored, so only id
                // 2 is new and the list ends with two messages, not three.
                server.Responses["/api/notifications"] = Tuple.Create(200, "[{\"Id\":1,\"Message\":\"Обновление\"},{\"Id\":2,\"Message\":\"Работы в 22:00\"}]");
                await services.Notifications.PollAsync();

                Assert.Equal(new[] { "Обновление", "Работы в 22:00" }, shown);
                Assert.Equal(2, StoredCount(services));
                // The equipment id travels as the equipmentId query parameter.
                Assert.Contains("/api/notifications?equipmentId=EQ-TEST-1", server.Requests);
            }
        }

        [Fact]
        public async Task Disabled_notifications_are_not_polled()
        {
            using (var server = new TestHttpServer())
            {
                var config = TestSupport.Config(server.BaseUrl);
                config.NotificationsEnabled = false;
                using (var services = new SelvarenAdapterServices(config))
                {
                    server.Responses["/api/notifications"] = Tuple.Create(200, "[{\"Id\":1,\"Message\":\"Обновление\"}]");
                    // With NotificationsEnabled false, Start must not poll, PollAsync must return
                    // 0, and the server must see no request.
                    services.Notifications.Start();

                    Assert.Equal(0, await services.Notifications.PollAsync());
                    Assert.Empty(server.Requests);
                    Assert.Equal(0, StoredCount(services));
                }
            }
        }
    }
}
