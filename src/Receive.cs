/*
 * Consumes messages from the configured queue until Enter is pressed, printing each body as UTF-8
 * text and acknowledging each one individually. The connection and channel live inside using
 * blocks, so consumption stops and both close once the console read returns.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Text;

namespace RabbitMQClient
{
    class Receive
    {
        public static void receive(AppProperties appProperties)
        {
            var factory = new ConnectionFactory() { HostName = appProperties.hostIP, Port = appProperties.port, UserName = appProperties.userName, Password = appProperties.password, VirtualHost = appProperties.vhost };
            if (appProperties.sslEnabled == true)
            {
                factory.Ssl.Enabled = true;
                // Setting ServerName to the host makes TLS certificate name checking use the same
                // name the client connects to.
                factory.Ssl.ServerName = appProperties.hostIP;
            }
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                // Declaring is idempotent when the settings match an existing queue, but different
                // durable or other flags make the broker close the channel.
                channel.QueueDeclare(queue: appProperties.queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);

                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (model, ea) =>
                {
                    var body = ea.Body.ToArray();
                    var message = Encoding.UTF8.GetString(body);
                    Console.WriteLine(" [x] Received {0}", message);
                    // Acks one delivery only (multiple: false); because autoAck is false below,
                    // unacked messages go back to the queue when the channel closes.
                    channel.BasicAck(ea.DeliveryTag, false);                   
                   
                };
                channel.BasicConsume(queue: appProperties.queueName,
                                     autoAck: false,
                                     consumer: consumer);

                Console.WriteLine(" Press [enter] to exit.");
                // Blocks here so the channel stays open while the consumer's handler runs on the
                // client's own dispatch thread.
                Console.ReadLine();
            }
        }
    }
}
