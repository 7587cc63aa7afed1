/*
 * Reads broker settings from the config file named by the first command-line argument, then asks
 * on the console whether to publish or consume. The settings go into one AppProperties object,
 * which is kept in a static field and passed to Send.send or Receive.receive. The chosen path runs
 * to completion before the final key press ends the process. Publishing first asks how many
 * messages to send.
 */
using System;
using System.Configuration;

namespace RabbitMQClient
{
    class Program
    {    
        private static AppProperties appProperties;
        static void Main(string[] args)
        {
            // Indexing args throws IndexOutOfRangeException when the program is started without an
            // argument.
            string configFile = args[0];
            appProperties = setUpVariables(configFile);

            Console.WriteLine("Welcome to RabbitMQ Client!");
            Console.WriteLine("Press 1 to push messages to RabbitMQ Cluster");
            Console.WriteLine("Press 2 to pull messages from RabbitMQ Cluster");

            // A non-numeric line throws FormatException, while a null line from closed input
            // converts to 0 and falls to the invalid-option branch.
            var optionSelected = Convert.ToInt32(Console.ReadLine());

            if (optionSelected == 1)
            {
                sendMessagesToRabbitMQCluster(appProperties);

            }
            else if (optionSelected == 2)
            {
                recieveMessagesFromRabbitMQCluster(appProperties);
            }
            else
            {
                Console.WriteLine("Invalid option selected!");
            }
            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }

        /// <summary>
        /// Every key looked up below must be present, because a missing key makes the indexer
        /// return null and reading Value then throws. Port and batchsize must also parse as
        /// integers, and enablessl as true or false.
        /// </summary>
        private static AppProperties setUpVariables(string appConfigFileName)
        {
            // Also overwrites the static field, which Main then reassigns from the return value.
            appProperties = new AppProperties();
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = appConfigFileName;

            //Read from appsettings.xml or app.config
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
    fileMap, ConfigurationUserLevel.None);

            appProperties.hostIP = configuration.AppSettings.Settings["host"].Value;
            appProperties.port = int.Parse(configuration.AppSettings.Settings["port"].Value);
            appProperties.userName = configuration.AppSettings.Settings["username"].Value;
            appProperties.password = configuration.AppSettings.Settings["password"].Value;
            appProperties.queueName = configuration.AppSettings.Settings["queuename"].Value;
            appProperties.exchangeName = configuration.AppSettings.Settings["exchangename"].Value;
            appProperties.routingKey = configuration.AppSettings.Settings["routingkey"].Value;
            appProperties.deliveryMode = configuration.AppSettings.Settings["deliverymode"].Value;
            appProperties.fileName = configuration.AppSettings.Settings["filename"].Value;
            appProperties.expiration = configuration.AppSettings.Settings["expiration"].Value;
            appProperties.batchsize = int.Parse(configuration.AppSettings.Settings["batchsize"].Value);
            appProperties.sslEnabled = bool.Parse(configuration.AppSettings.Settings["enablessl"].Value);
            appProperties.vhost = configuration.AppSettings.Settings["vhost"].Value;

            return appProperties;
        }

        static void recieveMessagesFromRabbitMQCluster(AppProperties appProperties)
        {
            Receive.receive(appProperties);
        }

        static void sendMessagesToRabbitMQCluster(AppProperties appProperties)
        {
            Console.WriteLine("Enter a number of messages to publish:");
            // A count of 0 or less publishes nothing but still prints the timing.
            var numberOfMessages = int.Parse(Console.ReadLine());
          

            Send.send(numberOfMessages, appProperties);
        }

    }
}
