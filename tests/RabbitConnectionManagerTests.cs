/*
 * xUnit tests that drive a minimal subclass of the connection manager against a broker on
 * localhost. RecordingLogger captures each formatted log line so tests can match exact messages.
 * An ApplicationLifetime is passed in so tests can signal shutdown. Connecting and retrying happen
 * after construction, so tests poll with WaitFor instead of asserting at once. xUnit creates a new
 * class instance per test, so the logger and lifetime are not shared between tests.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MileZo.MessageQueue.RabbitMq.Tests
{
    public class TestConnectionManager : RabbitConnectionManager<ConnectionSetting>
    {
        public TestConnectionManager(string clientName, ConnectionSetting setting, ILogger logger, IHostApplicationLifetime lifetime)
            : base(clientName, setting, logger, lifetime) { }
    }

    public class RecordingLogger : ILogger
    {
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();
        /// <summary>
        /// Scopes are ignored; every level is enabled so no message is filtered out.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => Messages.Enqueue(formatter(state, exception));
    }

    public class RabbitConnectionManagerTests
    {
        private readonly RecordingLogger _logger = new RecordingLogger();
        private readonly ApplicationLifetime _lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);

        /// <summary>
        /// Checks the condition every 50 ms and fails the test after 20 seconds. A condition
        /// already true returns without sleeping.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Uses default settings, so it needs a reachable broker at localhost:5672.
        /// </summary>
        private TestConnectionManager Connected()
        {
            var manager = new TestConnectionManager("test", new ConnectionSetting(), _logger, _lifetime);
            WaitFor(() => manager.CurrentConnection?.IsOpen == true);
            return manager;
        }

        [Fact]
        public void Connect_OpensNamedConnection()
        {
            using var manager = Connected();
            // The expected client name is the given name, a hyphen, then the machine name.
            Assert.Equal("test-" + Environment.MachineName, manager.CurrentConnection.ClientProvidedName);
            WaitFor(() => _logger.Messages.Contains("RabbitMQ连接成功"));
        }

        [Fact]
        public async Task Retry_EveryFiveSecondsUntilApplicationStops()
        {
            // Port 1 makes every connection attempt fail, exercising the retry path.
            using var manager = new TestConnectionManager("test", new ConnectionSetting { Port = 1 }, _logger, _lifetime);
            WaitFor(() => _logger.Messages.Contains("连接RabbitMq[localhost//]失败, 5秒后进行第1次重试"));
            _lifetime.StopApplication();
            // Six seconds outlasts the five-second retry delay. A retry that kept running after
            // the stop would log a second connection attempt, breaking the Assert.Single below.
            await Task.Delay(TimeSpan.FromSeconds(6));
            Assert.Null(manager.CurrentConnection);
            Assert.Single(_logger.Messages, "尝试连接RabbitMQ");
        }

        [Fact]
        public void Dispose_ClosesWithAppStopping()
        {
            // Disposing a manager that never connected must not throw.
            new TestConnectionManager("test", new ConnectionSetting { Port = 1 }, _logger, _lifetime).Dispose();
            var manager = Connected();
            manager.Dispose();
            _lifetime.StopApplication();
            // The connection object stays reachable after Dispose, and its close reason is
            // expected to carry code 200 and "App Stopping".
            Assert.Equal(200, manager.CurrentConnection.CloseReason.ReplyCode);
            Assert.Equal("App Stopping", manager.CurrentConnection.CloseReason.ReplyText);
            WaitFor(() => _logger.Messages.Contains("RabbitMQ连接已断开, 200 App Stopping"));
        }

        [Fact]
        public void Constructor_RejectsMissingArguments()
        {
            var setting = new ConnectionSetting();
            // An empty client name is rejected with ArgumentException rather than
            // ArgumentNullException.
            Assert.Throws<ArgumentException>(() => new TestConnectionManager("", setting, _logger, _lifetime));
            Assert.Throws<ArgumentNullException>(() => new TestConnectionManager("test", null, _logger, _lifetime));
            Assert.Throws<ArgumentNullException>(() => new TestConnectionManager("test", setting, null, _lifetime));
            Assert.Throws<ArgumentNullException>(() => new TestConnectionManager("test", setting, _logger, null));
        }
    }
}
