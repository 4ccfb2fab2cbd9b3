using RabbitMQ.Client;

namespace MileZo.MessageQueue.RabbitMq
{
    public interface IRabbitConnectionManager
    {
        /// <summary>
        /// A Rabbit connection instance.
        /// </summary>
        IConnection CurrentConnection { get; }
    }
}
