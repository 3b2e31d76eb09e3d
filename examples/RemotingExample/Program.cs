using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Remoting;

namespace RemotingExample
{
    [Contract(1)]
    public interface ICalculator
    {
        int Sum(int[] numbers);
        event Action<string> Summed;
    }

    /// <summary>
    /// The service, hosted by the server
    /// </summary>
    public class Calculator : RemotableService, ICalculator
    {
        public Calculator(IServerTransport transport) : base(transport, nameof(ICalculator), true) { }

        public event Action<string> Summed;

        public int Sum(int[] numbers)
        {
            var sum = numbers.Sum();
            Summed?.Invoke(string.Join(" + ", numbers) + " = " + sum);
            return sum;
        }
    }

    /// <summary>
    /// The client's proxy of the service
    /// </summary>
    public class CalculatorProxy : Remotable, ICalculator
    {
        public CalculatorProxy(string contractID, IClientTransport transport) : base(contractID, transport) { }

        public int Sum(int[] numbers) => DoRemoteFunction<int>(nameof(Sum), new object[] { numbers });

        public event Action<string> Summed { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
    }

    public static class Program
    {
        // Usage: RemotingExample PORT NUMBER...
        public static async Task Main(string[] args)
        {
            var port = int.Parse(args[0]);
            var numbers = args.Skip(1).Select(int.Parse).ToArray();
            var apiInfo = new APIInfo { APIVersion = 1, LowestAPIVersion = 1 };

            var server = new BasicTcpServer(apiInfo, "1.0");
            new Calculator(server);
            server.Start(port);

            var client = new BasicTcpClient(apiInfo);
            for (int tries = 1; ; tries++)
            {
                try
                {
                    await client.Connect("127.0.0.1", port);
                    break;
                }
                catch (SocketException) when (tries < 50)
                {
                    await Task.Delay(100); // The server starts listening on its own thread
                }
            }

            var calculator = new CalculatorProxy(client.GetSingletonServiceIDByName(nameof(ICalculator)), client);
            var summed = new TaskCompletionSource<string>();
            calculator.Summed += text => summed.TrySetResult(text);
            Console.WriteLine("Sum: " + calculator.Sum(numbers));
            var arrived = await Task.WhenAny(summed.Task, Task.Delay(5000)) == summed.Task;
            Console.WriteLine("Event Summed: " + (arrived ? summed.Task.Result : "none arrived"));

            client.Disconnect();
            server.Shutdown();
        }
    }
}
