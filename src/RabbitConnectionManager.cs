/*
 * Opens one RabbitMQ connection for a named client and keeps retrying in the background until the
 * broker can be reached. The constructor checks its arguments, builds a retry policy that waits 5
 * seconds after each BrokerUnreachableException, and starts StartConnectionAsync without waiting
 * for it. That method builds a factory from the settings through GetConnectionFac, stores the
 * connection in CurrentConnection and attaches handlers that only log. Dispose closes the
 * connection if it is open.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Polly;
using Polly.Retry;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using Microsoft.Extensions.Logging;

namespace MileZo.MessageQueue.RabbitMq
{
    public abstract class RabbitConnectionManager<TConnectionSetting> : IRabbitConnectionManager, IDisposable where TConnectionSetting : ConnectionSetting
    {
        /// <summary>
        /// 重连策略
        /// </summary>
        private readonly AsyncRetryPolicy _rabbitmqConnectRetryPolicy;

        /// <summary>
        /// 日志
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// RabbitMq连接配置
        /// </summary>
        private readonly TConnectionSetting _connectionSetting;

        private readonly IHostApplicationLifetime _hostApplicationLifetime;

        /// <summary>
        /// 客户端名称
        /// </summary>
        private readonly string _clientName;

        /// <summary>
        /// A Rabbit connection instance.
        /// </summary>
        public virtual IConnection CurrentConnection { get; private set; } = default!;

        #region 构造函数

        /// <summary>
        /// Returns before any connection exists, so CurrentConnection stays null until the first
        /// attempt succeeds.
        /// </summary>
        protected RabbitConnectionManager(
            string clientName,
            TConnectionSetting connectionSetting,
            ILogger logger,
            IHostApplicationLifetime hostApplicationLifetime)
        {
            if (string.IsNullOrEmpty(clientName))
            {
                throw new ArgumentException($"“{nameof(clientName)}”不能为 null 或空。", nameof(clientName));
            }

            _connectionSetting = connectionSetting ?? throw new ArgumentNullException(nameof(connectionSetting));
            _hostApplicationLifetime = hostApplicationLifetime ?? throw new ArgumentNullException(nameof(hostApplicationLifetime));
            _clientName = clientName;

            // Only BrokerUnreachableException is retried, with no limit. Any other exception ends
            // the loop and faults the discarded task. On the third failure the log reads
            // "5秒后进行第3次重试".
            _rabbitmqConnectRetryPolicy = Policy
                .Handle<BrokerUnreachableException>()
                .WaitAndRetryForeverAsync(retryAttempt => TimeSpan.FromSeconds(5), (exception, retryAttempt, timespan) =>
                {
                    // This lambda runs only after a failed attempt, and _logger is assigned by
                    // then.
                    _logger.LogError($"连接RabbitMq[{_connectionSetting.HostName}/{_connectionSetting.VHost}]失败, {timespan.TotalSeconds}秒后进行第{retryAttempt}次重试");
                });

            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // StartNew returns a wrapped Task that is not awaited, so connection failures never
            // reach the caller.
            _ = Task.Factory.StartNew(StartConnectionAsync);
        }
        #endregion

        /// <summary>
        /// 连接RabbitMQ
        /// </summary>
        protected virtual async Task StartConnectionAsync()
        {
            // The ApplicationStopping token ends the retry loop when the host begins shutting
            // down.
            await _rabbitmqConnectRetryPolicy.ExecuteAsync(async (cancellationToken) =>
            {
                _logger.LogWarning("尝试连接RabbitMQ");
                // The connection is named after the client and the machine, for example
                // "orders-HOST1" for clientName "orders".
                CurrentConnection = GetConnectionFac().CreateConnection(_clientName + "-" + Environment.MachineName);
                // These handlers only log. A dropped connection is not reopened here.
                CurrentConnection.ConnectionShutdown += (s, e) =>
                {
                    _logger.LogWarning($"RabbitMQ连接已断开, {e.ReplyCode} {e.ReplyText}");
                };
                CurrentConnection.ConnectionBlocked += (s, e) =>
                {
                    _logger.LogWarning("RabbitMQ Connection ConnectionBlocked, Reason:" + e.Reason);
                };
                CurrentConnection.ConnectionUnblocked += (s, e) =>
                {
                    _logger.LogWarning("RabbitMQ Connection ConnectionUnblocked");
                };
                _logger.LogWarning("RabbitMQ连接成功");
                // Gives the async delegate an await, since CreateConnection is synchronous.
                await Task.CompletedTask.ConfigureAwait(false);
            }, _hostApplicationLifetime.ApplicationStopping).ConfigureAwait(false);
        }

        /// <summary>
        /// 生成连接Fac
        /// </summary>
        /// <returns></returns>
        protected virtual ConnectionFactory GetConnectionFac()
        {
            return new ConnectionFactory()
            {
                HostName = _connectionSetting.HostName,
                VirtualHost = _connectionSetting.VHost,
                UserName = _connectionSetting.UserName,
                Password = _connectionSetting.Password,
                RequestedHeartbeat = TimeSpan.FromSeconds(_connectionSetting.HeartBeatSeconds),
                Port = _connectionSetting.Port,
                Ssl = new SslOption()
                {
                    Enabled = _connectionSetting.UseSsl,
                    CertPath = _connectionSetting.SslCertPath,
                    CertPassphrase = _connectionSetting.SslCertPassphrase,
                    ServerName = _connectionSetting.HostName,
                }
            };
        }

        #region IDisposable
        private bool _disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Checks for null because Dispose can run before any connection attempt has
                    // succeeded, and for IsOpen so a closed connection is not closed twice.
                    if (CurrentConnection != null && CurrentConnection.IsOpen)
                    {
                        // Closes with reply code 200 and a reason that the broker can log.
                        CurrentConnection.Close(200, "App Stopping");
                    }
                }
                // Set on both paths, so later calls do nothing.
                _disposedValue = true;
            }
        }

        ~RabbitConnectionManager()
        {
            // Passes false, so the finalizer never touches the connection.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // The connection is already closed here, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
