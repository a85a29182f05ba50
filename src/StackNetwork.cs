/*
 * Resolves the game's network host and routed calls by reflection once, in the constructor, so
 * that any missing member fails at construction rather than at a later call. Session reports
 * whether a session is running and whether this process is its server. It also returns the
 * routed-call object, which Register and SendToEverybody take as their first argument.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;

namespace CyvaNia.ChestStacks
{
    /// <summary>
    /// The plugin's wrapper of Valheim's network (ZNet and ZRoutedRpc), found by name at run time
    /// as GameInventory finds the inventory. A missing member or a failing call throws.
    /// </summary>
    internal sealed class StackNetwork
    {
        private readonly MethodInfo _net, _isServer, _rpc, _register, _invoke;
        private readonly object _everybody;

        internal StackNetwork()
        {
            Type net = GameInventory.GameType("ZNet"), rpc = GameInventory.GameType("ZRoutedRpc");
            _net = GameInventory.Required(AccessTools.PropertyGetter(net, "instance"), "ZNet.instance");
            _isServer = GameInventory.Required(AccessTools.Method(net, "IsServer", Type.EmptyTypes), "ZNet.IsServer");
            _rpc = GameInventory.Required(AccessTools.PropertyGetter(rpc, "instance"), "ZRoutedRpc.instance");
            // Register is picked as the overload with one generic parameter and closed over int,
            // so the handlers it takes receive the value as an int.
            _register = GameInventory.Required(
                rpc.GetMethods().FirstOrDefault(method => method.Name == "Register" && method.GetGenericArguments().Length == 1),
                "ZRoutedRpc.Register<T>").MakeGenericMethod(typeof(int));
            _invoke = GameInventory.Required(
                AccessTools.Method(rpc, "InvokeRoutedRPC", new[] { typeof(long), typeof(string), typeof(object[]) }),
                "ZRoutedRpc.InvokeRoutedRPC");
            // Everybody is a static field, so it is read once with a null target.
            _everybody = GameInventory.Required(AccessTools.Field(rpc, "Everybody"), "ZRoutedRpc.Everybody").GetValue(null);
        }

        /// <summary>The running session's routed calls, or null outside a session.</summary>
        internal object Session(out bool server)
        {
            object net = _net.Invoke(null, null);
            // With no network host, server is true, so outside a session the caller acts as its
            // own server.
            server = net == null || (bool)_isServer.Invoke(net, null);
            return net == null ? null : _rpc.Invoke(null, null);
        }

        internal void Register(object rpc, string name, Action<long, int> handler) =>
            _register.Invoke(rpc, new object[] { name, handler });

        /// <summary>
        /// The value goes in its own object array because InvokeRoutedRPC takes its parameters as
        /// object[] after the target and the name.
        /// </summary>
        internal void SendToEverybody(object rpc, string name, int value) =>
            _invoke.Invoke(rpc, new[] { _everybody, name, new object[] { value } });
    }
}
