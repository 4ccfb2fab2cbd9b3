/*
 * Holds the parameters for one RabbitMQ connection. The defaults target a local broker on port
 * 5672 with guest credentials and the root virtual host.
 */
namespace MileZo.MessageQueue.RabbitMq
{
    /// <summary>
    /// RabbitMq连接配置
    /// </summary>
    public class ConnectionSetting
    {
        public string HostName { get; set; } = "localhost";

        public string VHost { get; set; } = "/";

        public string UserName { get; set; } = "guest";

        public string Password { get; set; } = "guest";

        public int HeartBeatSeconds { get; set; } = 60;

        public ushort Port { get; set; } = 5672;

        /// <summary>
        /// Defaults to false; both SSL certificate fields default to null.
        /// </summary>
        public bool UseSsl { get; set; }

        public string SslCertPath { get; set; }

        public string SslCertPassphrase { get; set; }
    }
}
