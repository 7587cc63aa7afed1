/*
 * Publishes a given number of JSON-serialized Order messages with publisher confirms, then prints
 * the total elapsed time. Each loop iteration builds a new connection factory, connection and
 * channel, declares the queue, publishes one persistent message and disposes both. The timing
 * therefore includes connection setup for every message.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using System;
using System.Text;

namespace RabbitMQClient
{
    class Send
    {
        public static void send(int number, AppProperties appProperties)
        {
            

            System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
            watch.Start();
            var random = new Random();

                for (int i = 0; i < number; i++)
                {
                    // ClientId is random in the range 0 to 999999, and OrderId is the loop index,
                    // so orders are numbered from 0.
                    var message = new Order() { OrderId = i, ClientId = random.Next(1000000), OfferCode = "badgers", ProductCode = "HGDHGDF", Quantity = 10, UnitPrice = 9.99m };

                    var factory = new ConnectionFactory() { HostName = appProperties.hostIP, Port = appProperties.port, UserName = appProperties.userName, Password = appProperties.password, VirtualHost = appProperties.vhost };
                    if (appProperties.sslEnabled == true)
                    {
                        factory.Ssl.Enabled = true;
                        factory.Ssl.ServerName = appProperties.hostIP;
                    }

                    using (var connection = factory.CreateConnection())
                    using (var channel = connection.CreateModel())
                    {
                        channel.QueueDeclare(queue: appProperties.queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);
                        // Puts the channel in confirm mode, which WaitForConfirmsOrDie below
                        // requires.
                        channel.ConfirmSelect();

                    var messageAsString = JsonConvert.SerializeObject(message);
                        var body = Encoding.UTF8.GetBytes(messageAsString);

                        var properties = channel.CreateBasicProperties();
                        properties.Persistent = true;
                        // DeliveryMode 2 is the AMQP persistent mode, the same setting that
                        // Persistent already applies.
                        properties.DeliveryMode = 2;

                        channel.BasicPublish(exchange: appProperties.exchangeName, routingKey: appProperties.routingKey, basicProperties: properties, body: body);

                        // Confirms are waited on only when i is a multiple of batchsize, including
                        // i = 0, so with a batchsize of 100 that happens at i = 0, 100 and 200. A
                        // batchsize of 0 throws DivideByZeroException on the first message.
                        if ((i % appProperties.batchsize) == 0)
                        {
                            Console.WriteLine("Written " + i + " messages");
                            // Waits up to one minute; a timeout or nack closes the channel and throws.
                            channel.WaitForConfirmsOrDie(TimeSpan.FromMinutes(1));
                        }
                    }
                }
               

            watch.Stop();

            Console.WriteLine("Milliseconds elapsed: " + (int)watch.Elapsed.TotalMilliseconds);
            Console.WriteLine(" Press [enter] to exit.");
            Console.ReadLine();

        }
    }

    /// <summary>
    /// Json.NET serializes this type with its property names as the JSON keys.
    /// </summary>
    public class Order
    {
        public int OrderId { get; set; }
        public int ClientId { get; set; }
        public string ProductCode { get; set; }
        public string OfferCode { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }
}
