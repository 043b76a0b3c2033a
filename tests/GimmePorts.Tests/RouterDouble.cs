/*
 * Fakes a UPnP NAT device: create and delete requests go through one helper that records them and
 * echoes the mapping, or throws while refusal is on.
 */
using Mono.Nat;
using System.Net;

namespace GimmePorts.Tests
{
    /// <summary>
    /// The tests' router: records the mappings it is asked to create and delete, and refuses all
    /// while Refuse is set
    /// </summary>
    class RouterDouble : INatDevice
    {
        /// <summary>
        /// Entries are protocol and public port joined by a space, in call order; repeats are kept.
        /// </summary>
        public List<string> Created = new();
        public List<string> Deleted = new();
        public bool Refuse;

        public IPEndPoint DeviceEndpoint => new(IPAddress.Loopback, 0);
        public DateTime LastSeen => DateTime.Now;
        public NatProtocol NatProtocol => NatProtocol.Upnp;
        public Task<Mapping> CreatePortMapAsync(Mapping mapping) => Answer(Created, mapping);
        public Task<Mapping> DeletePortMapAsync(Mapping mapping) => Answer(Deleted, mapping);
        /// <summary>
        /// Only creating and deleting are supported; these queries throw.
        /// </summary>
        public Task<Mapping[]> GetAllMappingsAsync() => throw new NotImplementedException();
        public Task<IPAddress> GetExternalIPAsync() => throw new NotImplementedException();
        public Task<Mapping> GetSpecificMappingAsync(Protocol protocol, int publicPort) => throw new NotImplementedException();

        private Task<Mapping> Answer(List<string> requests, Mapping mapping)
        {
            // Thrown before any Task exists, so callers see it at the call, and nothing is
            // recorded.
            if (Refuse)
            {
                throw new MappingException("refused");
            }
            requests.Add($"{mapping.Protocol} {mapping.PublicPort}");
            return Task.FromResult(mapping);
        }
    }
}
