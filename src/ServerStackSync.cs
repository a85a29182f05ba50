using System;

namespace CyvaNia.ChestStacks
{
    /// <summary>
    /// Outside a multiplayer session and on its server, the local setting is the limit. A client
    /// is locked to the server's value, which the server sends when it changes and at an interval,
    /// so that clients joining later get it too. EffectiveLimit answers from the state that Tick
    /// keeps, because it is read on every stack limit read.
    /// </summary>
    internal sealed class ServerStackSync
    {
        private const string LimitRpc = "CyvaNia.ChestStacks.Limit";
        private const float ResendSeconds = 10f;
        private readonly StackNetwork _network;
        private readonly Func<int> _localLimit;
        private object _session;
        private int _received = -1;
        private int _sent = -1;
        private float _nextSend;

        internal ServerStackSync(StackNetwork network, Func<int> localLimit)
        {
            _network = network;
            _localLimit = localLimit;
        }

        internal bool Locked { get; private set; }

        /// <summary>-1 on a client until the server's value has arrived.</summary>
        internal int EffectiveLimit => Locked ? _received : _localLimit();

        internal void Tick(float now)
        {
            object session = _network.Session(out bool server);
            Locked = !server;
            if (session != _session)
            {
                // A new session has no value from its server yet, and its server sends at once.
                _received = -1;
                _sent = -1;
                if (session != null)
                    _network.Register(session, LimitRpc, Receive);
                _session = session;
            }
            if (session == null || !server)
                return;
            int limit = _localLimit();
            if (limit != _sent || now >= _nextSend)
            {
                _network.SendToEverybody(session, LimitRpc, limit);
                _sent = limit;
                _nextSend = now + ResendSeconds;
            }
        }

        /// <summary>The server's own call reaches it too, and is ignored there.</summary>
        private void Receive(long sender, int limit)
        {
            if (Locked)
                _received = limit;
        }
    }
}
