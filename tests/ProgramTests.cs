/*
 * Integration tests that launch the built client as a child process, with a config file path as
 * its argument and menu input written to its stdin, then check its printed output and the state of
 * the broker queue. The constructor opens a connection and channel for each test, declares the
 * durable queue and purges it; Dispose closes both. start launches the process and writes the
 * input. run closes stdin and collects all output. receive reads lines until enough receipts
 * appear, then presses Enter. configWith writes temporary copies of the config for the batching
 * and TLS cases.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace RabbitMQClient.Tests
{
    /// <summary>
    /// Runs the built program as its users do, against the local broker, on the shipped App.config.
    /// The tests of one class run in turn, so they share the queue; each purges it first.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Four directories up from the test output folder, then into src, so this depends on the
        /// build output staying at that depth.
        /// </summary>
        private static readonly string appConfig = Path.Combine(AppContext.BaseDirectory, "../../../../src/App.config");
        private const string queueName = "orders";

        private readonly IConnection connection;
        private readonly IModel channel;

        public ProgramTests()
        {
            connection = new ConnectionFactory() { HostName = "localhost" }.CreateConnection();
            channel = connection.CreateModel();
            // The flags must match any existing declaration of the queue, since the broker rejects
            // a redeclare with different flags.
            channel.QueueDeclare(queue: queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);
            // Purging removes messages left by earlier tests or runs, which would otherwise skew
            // the counts and order checked below.
            channel.QueuePurge(queueName);
        }

        public void Dispose()
        {
            // The channel belongs to the connection, so it is closed first.
            channel.Dispose();
            connection.Dispose();
        }

        [Fact]
        public void publishesPersistentJsonOrders()
        {
            // The input "1" then "3" is expected to publish three orders, with OrderIds 0, 1 and 2
            // in that order.
            run(appConfig, "1\n3\n");

            for (int i = 0; i < 3; i++)
            {
                var result = channel.BasicGet(queueName, autoAck: true);
                // In AMQP, delivery mode 2 marks a message as persistent.
                Assert.Equal(2, result.BasicProperties.DeliveryMode);
                Assert.Equal(i, JsonConvert.DeserializeObject<Order>(Encoding.UTF8.GetString(result.Body.ToArray())).OrderId);
            }
            // After the three gets, an empty queue proves no extra messages were published.
            Assert.Equal(0u, channel.MessageCount(queueName));
        }

        [Fact]
        public void receivesAndAcknowledgesWaitingMessages()
        {
            // The empty exchange name is the default exchange, which routes by queue name.
            channel.BasicPublish("", queueName, null, Encoding.UTF8.GetBytes("{\"OrderId\":7}"));
            channel.BasicPublish("", queueName, null, Encoding.UTF8.GetBytes("{\"OrderId\":8}"));

            receive(appConfig, 2);
        }

        [Fact]
        public void rejectsAnUnknownOption()
        {
            Assert.Contains("Invalid option selected!", run(appConfig, "3\n"));
        }

        [Fact]
        public void awaitsConfirmsOnlyAtMultiplesOfBatchsize()
        {
            // With batchsize 2 and five messages, only the counts 0, 2 and 4 are multiples of 2.
            // So only those three "Written" lines are expected.
            var output = run(configWith(("batchsize", "2")), "1\n5\n");

            Assert.Contains("Written 0 messages", output);
            Assert.Contains("Written 2 messages", output);
            Assert.Contains("Written 4 messages", output);
            Assert.DoesNotContain("Written 1 messages", output);
            Assert.DoesNotContain("Written 3 messages", output);
            Assert.Equal(5u, channel.MessageCount(queueName));
        }

        [Fact]
        public void publishesAndReceivesOverTls()
        {
            // 5671 is the usual AMQPS port, so the local broker must accept TLS there.
            var config = configWith(("enablessl", "true"), ("port", "5671"));

            run(config, "1\n2\n");
            Assert.Equal(2u, channel.MessageCount(queueName));

            receive(config, 2);
        }

        private static Process start(string config, string input)
        {
            // The quotes keep a config path containing spaces as a single argument.
            var process = Process.Start(new ProcessStartInfo("dotnet", $"RabbitMQClient.dll \"{config}\"")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Outside a terminal the closing Console.ReadKey throws; its trace goes here, unread.
            process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Flush();
            return process;
        }

        private static string run(string config, string input)
        {
            using (var process = start(config, input))
            {
                // Closing stdin ends the input. ReadToEnd then blocks until the process closes its
                // stdout.
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>Chooses "2", presses Enter once the expected messages are printed, and checks they were acked.</summary>
        private void receive(string config, int expected)
        {
            using (var process = start(config, "2\n"))
            {
                for (int received = 0; received < expected;)
                {
                    // A null line means the output ended before the expected number of receipts
                    // arrived.
                    var line = process.StandardOutput.ReadLine();
                    Assert.NotNull(line);
                    if (line.StartsWith(" [x] Received "))
                        received++;
                }
                // Each line is printed just before its ack is sent: Enter comes a moment later, as a reader's would.
                Thread.Sleep(1000);
                process.StandardInput.WriteLine();
                process.StandardInput.Close();
                process.WaitForExit();
            }
            // The check uses the test's own channel, after the process has exited.
            Assert.Equal(0u, channel.MessageCount(queueName));
        }

        /// <summary>A copy of the shipped App.config with the given keys set.</summary>
        private static string configWith(params (string key, string value)[] settings)
        {
            var document = XDocument.Load(appConfig);
            foreach (var (key, value) in settings)
                document.Descendants("add").Single(add => (string)add.Attribute("key") == key).SetAttributeValue("value", value);
            // GetTempFileName creates an empty file, which Save then overwrites.
            var path = Path.GetTempFileName();
            document.Save(path);
            return path;
        }
    }
}
