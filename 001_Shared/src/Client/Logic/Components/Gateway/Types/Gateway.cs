/*
 * Immutable value that describes one gateway endpoint, with value equality over all four
 * properties and a JSON property name for each.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        [JsonPropertyName("protocol")]
        public string Protocol { get; }

        [JsonPropertyName("weight")]
        public int Weight { get; }

        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        public override string ToString()
        {
            return $"{nameof(Id)}: {Id}, {nameof(Address)}: {Address}, {nameof(Protocol)}: {Protocol}, {nameof(Weight)}: {Weight}";
        }

        /// <summary>
        /// Compares Weight first and then the strings with ordinal string.Equals, where two nulls
        /// count as equal.
        /// </summary>
        private bool Equals(Gateway other)
        {
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object? obj)
        {
            // Null and values of any other type are unequal.
            if (obj is not Gateway)
            {
                return false;
            }

            return Equals((Gateway)obj);
        }

        public override int GetHashCode()
        {
            // Each step multiplies by 397 and XORs in the next field's hash, with null strings
            // adding 0; for example, Weight 2 with all strings null gives 2*397*397*397 =
            // 125141546, and default(Gateway) gives 0.
            return ((((Weight * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0)) * 397) ^ (Address != null ? Address.GetHashCode() : 0)) * 397 ^ (Id != null ? Id.GetHashCode() : 0);
        }

        /// <summary>
        /// Both operators go through the private Equals, so they agree with Equals(object) and
        /// GetHashCode.
        /// </summary>
        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }

}
