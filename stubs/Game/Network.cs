/*
 * Stand-in for the game's networking. A client's ConnectionManager carries a package to its server
 * and the server's reply back: SendToServer writes the package with its own write into a
 * PooledBinaryWriter, and the receiving side reads it into a new instance with read when its
 * ConnectionManager updates. The package is then processed with that side's World and, on the
 * server, a Sender whose SendPackage goes back to the client; while a side processes it,
 * ConnectionManager.Instance is that side's. NetPackage.write puts the package type first, and the
 * receiver reads it before it calls read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; set; }
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    private readonly Queue<KeyValuePair<byte[], ClientInfo>> incoming = new Queue<KeyValuePair<byte[], ClientInfo>>();

    public bool IsServer { get; set; }

    /// <summary>
    /// The world this side processes packages with.
    /// </summary>
    public World World;

    /// <summary>
    /// On a client: the server that its packages go to.
    /// </summary>
    public ConnectionManager Server;

    public void SendToServer(NetPackage package, bool flush)
    {
        Server.Deliver(package, new ClientInfo(this));
    }

    internal void Deliver(NetPackage package, ClientInfo sender)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            using (PooledBinaryWriter writer = new PooledBinaryWriter(stream))
                package.write(writer);
            incoming.Enqueue(new KeyValuePair<byte[], ClientInfo>(stream.ToArray(), sender));
        }
    }

    private void Update()
    {
        while (incoming.Count > 0)
        {
            KeyValuePair<byte[], ClientInfo> message = incoming.Dequeue();
            NetPackage package;
            using (PooledBinaryReader reader = new PooledBinaryReader(new MemoryStream(message.Key)))
            {
                package = NetPackageManager.GetPackage(Type.GetType(reader.ReadString(), true));
                package.read(reader);
            }
            package.Sender = message.Value;
            ConnectionManager previous = Instance;
            Instance = this;
            try
            {
                package.ProcessPackage(World, null);
            }
            finally
            {
                Instance = previous;
            }
        }
    }
}

public class ClientInfo
{
    private readonly ConnectionManager client;

    public ClientInfo(ConnectionManager client)
    {
        this.client = client;
    }

    public void SendPackage(NetPackage package)
    {
        client.Deliver(package, null);
    }
}

public abstract class NetPackage
{
    public ClientInfo Sender { get; set; }

    public abstract void read(PooledBinaryReader reader);

    public virtual void write(PooledBinaryWriter writer)
    {
        writer.Write(GetType().AssemblyQualifiedName);
    }

    public abstract void ProcessPackage(World world, GameManager callbacks);

    public abstract int GetLength();
}

public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage
    {
        return (T)GetPackage(typeof(T));
    }

    internal static NetPackage GetPackage(Type type)
    {
        return (NetPackage)Activator.CreateInstance(type);
    }
}

public sealed class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream stream) : base(stream)
    {
    }
}

public sealed class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream stream) : base(stream)
    {
    }
}
