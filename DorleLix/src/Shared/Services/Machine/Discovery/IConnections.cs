/*
 * Discovery contract for one connection type: an async, cancellable search, the machines found so
 * far, and an event raised for each new discovery.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery
{
    public interface IConnections
    {
        Utils.Enums.ConnectionType ConnectionType { get; }

        IEnumerable<DiscoveredMachine> AvailableMachines { get; }

        event Action<DiscoveredMachine>? OnMachineDiscovered;

        Task Search(CancellationToken cancellationToken = default);
        /// <summary>
        /// A second way to stop a search, besides the token passed to Search.
        /// </summary>
        void CancelSearch();
    }
}
