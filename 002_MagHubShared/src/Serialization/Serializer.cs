using System;
using System.IO;
using MessagePack;

namespace MagHubShared.Serialization
{
    /// <summary>
    /// Packs and unpacks through MessagePack
    /// </summary>
    public class Serializer : ISerializer
    {
        public static readonly Serializer Instance = new Serializer();

        public byte[] Pack(Object item) => Pack(item.GetType(), item);

        public byte[] Pack(Type type, Object item) => MessagePackSerializer.Serialize(type, item);

        public Object Unpack(Type t, byte[] data) => MessagePackSerializer.Deserialize(t, data);

        public T Unpack<T>(byte[] buffer) => MessagePackSerializer.Deserialize<T>(buffer);

        public T Unpack<T>(Stream stream) => MessagePackSerializer.Deserialize<T>(stream);
    }
}
