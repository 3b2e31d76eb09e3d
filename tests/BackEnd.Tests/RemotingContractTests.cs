using ProtoBuf;
using Remoting;
using Xunit;

namespace BackEnd.Tests
{
    [Contract(2)]
    public class Point
    {
        [Member(1)] public int X { get; set; }
        [Member(2)] public string Name { get; set; }
    }

    [HasSurrogateType(typeof(TemperatureSurrogate))]
    public class Temperature
    {
        public double Celsius;
    }

    [Contract(2), ProtoContract]
    public class TemperatureSurrogate
    {
        [ProtoMember(1)] public double Kelvin;

        public static implicit operator TemperatureSurrogate(Temperature t) => t == null ? null : new TemperatureSurrogate { Kelvin = t.Celsius + 273.15 };
        public static implicit operator Temperature(TemperatureSurrogate s) => s == null ? null : new Temperature { Celsius = s.Kelvin - 273.15 };
    }

    public class RemotingContractTests
    {
        class Negotiator : ServerTransport
        {
            public HandshakeResponse Negotiate(int remotingVersion, int apiVersion, int lowestAPIVersion) =>
                NegotiateHandshake(new HandshakeRequest { RemotingVersion = remotingVersion, APIVersion = apiVersion, LowestAPIVersion = lowestAPIVersion });
        }

        [Fact]
        public void NegotiateHandshakeAgreesOnACompatibleVersion()
        {
            var server = new Negotiator { APIInfo = new APIInfo { APIVersion = 5, LowestAPIVersion = 3 } };
            Assert.Equal(5, server.Negotiate(1, 5, 5).NegotiatedAPI);
            Assert.Equal(5, server.Negotiate(1, 7, 4).NegotiatedAPI);
            Assert.Equal(4, server.Negotiate(1, 4, 4).NegotiatedAPI);
            foreach (var refused in new[] { server.Negotiate(1, 8, 6), server.Negotiate(1, 2, 1), server.Negotiate(2, 5, 5) })
            {
                Assert.Equal(0, refused.NegotiatedAPI);
                Assert.Equal("Client/Server versions are incompatible", refused.Error);
            }
        }

        [Fact]
        public void SerializerCarriesContractAndSurrogateTypesByShortName()
        {
            var serializer = ContractHelper.Helpers[ConstructType.Client].GetSerializer(2);

            var bytes = serializer.Serialize(new Point { X = 3, Name = "p" }, out var typeName);
            Assert.Equal("Point", typeName);
            var point = Assert.IsType<Point>(serializer.Deserialize(typeName, bytes));
            Assert.Equal((3, "p"), (point.X, point.Name));

            bytes = serializer.Serialize(new Temperature { Celsius = 20 }, out typeName);
            Assert.Equal("TemperatureSurrogate", typeName);
            Assert.Equal(293.15, Assert.IsType<TemperatureSurrogate>(serializer.Deserialize(typeName, bytes)).Kelvin, 6);

            Assert.Throws<TypeDeserializationException>(() => serializer.Deserialize("Unknown", bytes));

            Assert.Equal(typeof(IChild), serializer.TryGetContractType(typeof(ChildProxy)));
            Assert.Equal(typeof(IChild), serializer.TryGetContractType(typeof(ChildProxy)));
        }
    }
}
