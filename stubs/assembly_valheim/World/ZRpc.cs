// Stand-in for the game (Valheim): plain. ZRpc, the remote calls over one peer's socket, and the writing and reading of call arguments.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ZRpc
{
    /// <summary>
    /// This stub never changes this counter, so it stays 0; the game's ZRpc.Update adds one for
    /// each package it receives.
    /// </summary>
    public int m_recvPackages;
    private ISocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket()
    {
        return m_socket;
    }

    public void Register(string name, Action<ZRpc> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Register<T, U, V, B>(string name, Action<ZRpc, T, U, V, B> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Unregister(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    /// <summary>Writes the call (method hash, then the arguments) to a package and sends it on the socket.</summary>
    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket?.Send(pkg);
    }

    /// <summary>Reads the packages that arrived on the socket and runs the handler registered for each.</summary>
    public void Update(float dt)
    {
        // Unlike the game's ZRpc.Update, which checks that the socket is still connected and
        // handles pings and timeouts, this loop only drains Recv until it gives null.
        for (ZPackage pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out Delegate f))
            {
                f.DynamicInvoke(Deserialize(this, f.Method.GetParameters(), pkg));
            }
        }
    }

    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int value: pkg.Write(value); break;
                case uint value: pkg.Write(value); break;
                case long value: pkg.Write(value); break;
                case float value: pkg.Write(value); break;
                case double value: pkg.Write(value); break;
                case bool value: pkg.Write(value); break;
                case byte value: pkg.Write(value); break;
                case short value: pkg.Write(value); break;
                case ushort value: pkg.Write(value); break;
                case string value: pkg.Write(value); break;
                case byte[] value: pkg.Write(value); break;
                case ZPackage value: pkg.Write(value); break;
                case ZDOID value: pkg.Write(value); break;
                case Vector3 value: pkg.Write(value); break;
                case Quaternion value: pkg.Write(value); break;
                case ISerializableParameter value: value.Serialize(ref pkg); break;
                default: throw new ArgumentException("ZRpc: unsupported parameter type " + (parameter?.GetType().Name ?? "null"));
            }
        }
    }

    /// <summary>Reads the arguments for a handler: the first argument is the given caller, the rest are read from the package.</summary>
    public static object[] Deserialize(object caller, ParameterInfo[] parameters, ZPackage pkg)
    {
        object[] args = new object[parameters.Length];
        args[0] = caller;
        for (int i = 1; i < parameters.Length; i++)
        {
            args[i] = ReadParameter(parameters[i].ParameterType, pkg);
        }
        return args;
    }

    private static object ReadParameter(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(short)) return pkg.ReadShort();
        if (type == typeof(ushort)) return pkg.ReadUShort();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (typeof(ISerializableParameter).IsAssignableFrom(type))
        {
            ISerializableParameter value = (ISerializableParameter)Activator.CreateInstance(type, true);
            value.Deserialize(ref pkg);
            return value;
        }
        throw new ArgumentException("ZRpc: unsupported parameter type " + type.Name);
    }
}
