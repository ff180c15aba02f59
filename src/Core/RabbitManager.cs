/*
 * Connects to RabbitMQ from the MQ_ settings, declares a durable direct exchange and binds three
 * durable queues to it, then opens two more channels for publishing and reading. The channels and
 * the consumer are public fields, and Publish sends UTF-8 text on whichever channel the caller
 * passes. CloseRabbitConnection closes the one connection shared by all of them.
 */
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace ERA.Core
{
	/// <summary>
	/// Connection to RabbitMQ made from the MQ_ settings: the exchange, the three queues bound by
	/// their routing keys, the publishing channels and the consumer of log requests.
	/// </summary>
	class RabbitManager
	{
		ConfigManager cm;
		IConnection connection;
		public IModel publishChannelMessaging;
		public IModel publishChannelLogPuller;
		public IModel readChannelLogPullerMessaging;
		public EventingBasicConsumer consumerLogPullerMessaging;

		public RabbitManager(ConfigManager cm)
		{
			this.cm = cm;
			ConnectionFactory factory = new ConnectionFactory
			{
				HostName = cm.MQ_HOSTNAME,
				Port = int.Parse(cm.MQ_PORT),
				VirtualHost = cm.MQ_VIRTUALHOST,
				UserName = cm.MQ_USERNAME,
				Password = cm.MQ_PASSWORD
			};
			connection = factory.CreateConnection();
			cm.logger.log("INFO", "RabbitManager connected to " + cm.MQ_HOSTNAME + ":" + cm.MQ_PORT);

			publishChannelMessaging = connection.CreateModel();
			// The exchange must exist before DeclareQueue binds queues to it; durable so it
			// survives a broker restart.
			publishChannelMessaging.ExchangeDeclare(cm.MQ_EXCHANGE_NAME, ExchangeType.Direct, true);
			DeclareQueue(cm.MQ_MESSAGING_QUEUE_NAME, cm.MQ_MESSAGING_ROUTING_KEY);
			DeclareQueue(cm.MQ_LOGPULLER_MESSAGING_QUEUE_NAME, cm.MQ_LOGPULLER_MESSAGING_ROUTING_KEY);
			DeclareQueue(cm.MQ_LOGPULLER_QUEUE_NAME, cm.MQ_LOGPULLER_ROUTING_KEY);

			publishChannelLogPuller = connection.CreateModel();
			readChannelLogPullerMessaging = connection.CreateModel();
			// The consumer only receives once BasicConsume is called on its channel; nothing here
			// subscribes it.
			consumerLogPullerMessaging = new EventingBasicConsumer(readChannelLogPullerMessaging);
		}

		private void DeclareQueue(string queueName, string routingKey)
		{
			// Durable, not exclusive, not auto-deleted, so the queue stays when no consumer is
			// attached.
			publishChannelMessaging.QueueDeclare(queueName, true, false, false, null);
			publishChannelMessaging.QueueBind(queueName, cm.MQ_EXCHANGE_NAME, routingKey);
		}

		public void Publish(string message, string routingKey, IModel channel)
		{
			channel.BasicPublish(cm.MQ_EXCHANGE_NAME, routingKey, null, Encoding.UTF8.GetBytes(message));
			cm.logger.log("DEBUG", "RabbitManager published with routing key " + routingKey);
		}

		public void CloseRabbitConnection()
		{
			connection.Close();
			cm.logger.log("INFO", "RabbitManager connection closed");
		}
	}
}
