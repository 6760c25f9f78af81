using System.Net;
using System.Net.Sockets;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.InOrder", "Tests")]
[assembly: TestCaseOrderer("Tests.InOrder", "Tests")]

namespace Tests
{
    /// <summary>
    /// Runs the collections in the order of their names, and the tests of a class in the order they
    /// are written: the plugin's timers live as long as the process, so its collection comes after
    /// the client's, and its tests share the one plugin, which the last one disposes.
    /// </summary>
    public class InOrder : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(a => a.DisplayName);
        }

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(a => ((IReflectionMethodInfo)a.TestMethod.Method).MethodInfo.MetadataToken);
        }
    }

    public static class Wait
    {
        public static void Until(Func<bool> condition)
        {
            var end = DateTime.Now.AddMinutes(3);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "The condition did not come true");
                Thread.Sleep(200);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
