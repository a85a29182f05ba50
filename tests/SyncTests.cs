/*
 * Tests multiplayer sync over a routed RPC. A client uses only the limit the server sends and
 * locks its drawer, the server sends its limit on start and again on each change, and a failing
 * send is logged only once within a given time.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace ChestStacks.Tests
{
    public class SyncTests : PluginHost
    {
        /// <summary>
        /// The name must match the RPC that the plugin registers and sends.
        /// </summary>
        private const string LimitRpc = "CyvaNia.ChestStacks.Limit";

        [Fact]
        public void ClientIsLockedToTheServersLimit()
        {
            Start(0);
            ZNet.StartSession(isServer: false);
            Update();
            // Until the server's value arrives, the drawer ignores typed text and the chest keeps
            // wood's own limit, giving 50 and 30.
            Assert.Equal("Enforced by server: Connecting…\n", Draw("7"));
            Assert.Equal(new[] { 50, 30 }, Stacks(Holding(Chest(), Wood(80))));

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, LimitRpc, 40);
            Assert.Equal("Enforced by server: 40\n", Draw());
            Assert.Equal(new[] { 40, 40 }, Stacks(Holding(Chest(), Wood(80))));
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, LimitRpc, 0);
            Assert.Equal("Enforced by server: Unlimited\n", Draw());

            ZNet.EndSession();
            Update();
            // Once the session ends, the drawer shows the local setting again.
            Assert.Equal("[0]\n", Draw());
        }

        [Fact]
        public void ServerSendsItsLimitAndEachChange()
        {
            Start(40);
            ZNet.StartSession(isServer: true);
            var received = new List<int>();
            ZRoutedRpc.instance.Register<int>(LimitRpc, (sender, limit) => received.Add(limit));
            Update();
            Draw("60");
            Update();
            Update();
            // The first Update sends 40, the next sends the changed 60, and the third sends
            // nothing because the value is unchanged.
            Assert.Equal(new[] { 40, 60 }, received);
            Assert.Equal(new[] { 60, 20 }, Stacks(Holding(Chest(), Wood(80))));
        }

        [Fact]
        public void SyncFailuresAreLoggedOnceIn30Seconds()
        {
            Start();
            ZNet.StartSession(isServer: true);
            ZRoutedRpc.instance.Register<int>(LimitRpc, (sender, limit) => throw new System.InvalidOperationException());
            Update();
            Update();
            // The handler throws on both sends, yet the failure is logged only once.
            Assert.Single(Regex.Matches(Output.ToString(), "synchronization failed"));
        }
    }
}
