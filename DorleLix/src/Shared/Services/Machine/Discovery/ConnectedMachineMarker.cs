/*
 * Flags one machine instance as connected and clears the flag on every other entry in the list.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace DorleLix.Modules.Shared.Services.Machine.Discovery;

internal static class ConnectedMachineMarker
{
    public static void Mark(ObservableCollection<DiscoveredMachine> machines, DiscoveredMachine connected)
    {
        // The match is by reference, so an equal but distinct copy is still added.
        if (machines.All(machine => !ReferenceEquals(machine, connected)))
            machines.Add(connected);

        foreach (var machine in machines)
            machine.IsConnected = ReferenceEquals(machine, connected);
    }
}
