// Stand-in for the game's ZRoutedRpc: remote calls by name between machines, in one process.
// Handlers are registered by name; a call addressed to this machine or to everybody runs the
// local handler at once (a ZPackage argument arrives as a copy read from the start), and a call
// addressed to another peer -- and, for everybody, one per connected peer -- is recorded in the
// outbox. Calls may target a network object (its ZNetView's handlers). HandleRoutedRPC takes an
// incoming call as if from a given peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    /// <summary>A recorded outgoing call.</summary>
    public sealed class Call
    {
        public long Sender { get; internal set; }
        public long Target { get; internal set; }
        public ZDOID TargetZDO { get; internal set; }
        public string Name { get; internal set; }
        public object[] Args { get; internal set; }

        public override string ToString() => Name + " -> " + Target + (TargetZDO.IsNone() ? "" : " @" + TargetZDO) + " (" + string.Join(", ", Args) + ")";
    }

    /// <summary>A registered handler: its argument types and a typed invoker.</summary>
    internal sealed class RoutedMethod
    {
        internal readonly string m_name;
        internal readonly Type[] m_types;
        internal readonly Action<long, object[]> m_invoke;

        internal RoutedMethod(string name, Type[] types, Action<long, object[]> invoke)
        {
            m_name = name;
            m_types = types;
            m_invoke = invoke;
        }

        internal void Invoke(long sender, object[] args)
        {
            args = args ?? Array.Empty<object>();
            if (args.Length != m_types.Length)
                throw new ArgumentException("RPC " + m_name + " takes " + m_types.Length + " argument(s), got " + args.Length + ".");
            var converted = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                converted[i] = ConvertArg(args[i], m_types[i], m_name);
            m_invoke(sender, converted);
        }
    }

    internal static readonly List<Call> s_outbox = new List<Call>();

    public static ZRoutedRpc instance { get; internal set; }

    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = new RoutedMethod(name, Type.EmptyTypes, (s, a) => f(s));

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = new RoutedMethod(name, new[] { typeof(T) }, (s, a) => f(s, (T)a[0]));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = new RoutedMethod(name, new[] { typeof(T), typeof(U) }, (s, a) => f(s, (T)a[0], (U)a[1]));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = new RoutedMethod(name, new[] { typeof(T), typeof(U), typeof(V) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) =>
        m_functions[name.GetStableHashCode()] = new RoutedMethod(name, new[] { typeof(T), typeof(U), typeof(V), typeof(B) }, (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the method on the server (on this machine when it is the server).</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        ZNet net = ZNet.instance;
        ZNetPeer server = net ? net.GetServerPeer() : null;
        long target = server != null ? server.m_uid : ZDOMan.GetSessionID();
        InvokeRoutedRPC(target, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        parameters = parameters ?? Array.Empty<object>();
        long self = LocalUid();
        if (targetPeerID == Everybody)
        {
            ZNet net = ZNet.instance;
            if (net)
                foreach (ZNetPeer peer in net.GetPeers())
                    if (peer != null && peer.m_uid != self)
                        Record(self, peer.m_uid, targetZDO, methodName, parameters);
            HandleRoutedRPC(self, targetZDO, methodName, parameters);
        }
        else if (targetPeerID == self)
            HandleRoutedRPC(self, targetZDO, methodName, parameters);
        else
            Record(self, targetPeerID, targetZDO, methodName, parameters);
    }

    /// <summary>Runs an incoming call on this machine: the named handler, or the handler of the
    /// target object's ZNetView. A call nobody handles here is dropped.</summary>
    public void HandleRoutedRPC(long sender, ZDOID targetZDO, string methodName, object[] parameters)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName.GetStableHashCode(), out RoutedMethod method))
                method.Invoke(sender, parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetScene scene = ZNetScene.instance;
        if (zdo == null || !scene)
            return;
        ZNetView view = scene.FindInstance(zdo);
        if (view)
            view.HandleRoutedRPC(sender, methodName, parameters);
    }

    private static long LocalUid()
    {
        ZNet net = ZNet.instance;
        return net ? net.GetUID() : ZDOMan.GetSessionID();
    }

    private static void Record(long sender, long target, ZDOID targetZDO, string name, object[] args)
    {
        var copy = new object[args.Length];
        for (int i = 0; i < args.Length; i++)
            copy[i] = args[i] is ZPackage pkg ? pkg.Copy() : args[i];
        s_outbox.Add(new Call { Sender = sender, Target = target, TargetZDO = targetZDO, Name = name, Args = copy });
    }

    /// <summary>An argument as the handler's parameter type: a package becomes a fresh copy read
    /// from the start, bytes become a package, numbers and enums are converted.</summary>
    internal static object ConvertArg(object value, Type type, string rpc)
    {
        if (type == typeof(ZPackage))
        {
            if (value is ZPackage pkg)
                return pkg.Copy();
            if (value is byte[] bytes)
                return new ZPackage(bytes);
        }
        if (value == null)
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value))
            return value;
        try
        {
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
        {
        }
        throw new InvalidCastException("RPC " + rpc + ": cannot pass " + value.GetType().Name + " as " + type.Name + ".");
    }
}
