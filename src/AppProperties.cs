/*
 * Holds the broker connection, queue, routing and publishing settings that Program reads once from
 * a config file and passes to the send and receive paths.
 */
namespace RabbitMQClient
{
    public class AppProperties
    {

        public string hostIP;
         public int port;
         public string userName;
         public string password;
         public string queueName;
         public string exchangeName;

         public string routingKey;

         public string deliveryMode;

         public string fileName;

         public string expiration;

         public int batchsize;

         public bool sslEnabled;

         public string vhost;
     }
}
