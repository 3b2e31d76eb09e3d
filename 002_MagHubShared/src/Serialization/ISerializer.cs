/*
 * Converts objects to byte arrays and back, reading either a byte array or a stream, in typed and
 * untyped forms.
 */
using System;
using System.IO;

namespace MagHubShared.Serialization
{
    public interface ISerializer
    {
        byte[] Pack(Object item);
        byte[] Pack(Type type, Object item);
        Object Unpack(Type t, byte[] data);
        T Unpack<T>(byte[] buffer);
        T Unpack<T>(Stream stream);
    }
}
