/*
 * Wires a machine connection's message streams into the context's interpreter. The constructor
 * subscribes telemetry messages to Interpret and command responses to InterpretComplete, so both
 * flow into the context until Dispose ends the two subscriptions.
 */
using DorleLix.Modules.Shared.Services.Machine.Api;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using DorleLix.Modules.Shared.Services.Machine.Controller;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Cartesian.Services.Machine;

public class CartesianController : IMachineController, IDisposable
{
    /// <summary>
    /// The subscription handles are kept only so that Dispose can end them. They are assigned in
    /// the constructor.
    /// </summary>
    private IDisposable? _telemetrySubscription;
    private IDisposable? _commandResponseSubscription;

    public string Name { get; }
    public MachineModel Model { get; }
    public IConnection Connection { get; }
    public IFirmwareApi Api { get; }
    public MachineContext Context { get; }

    public CartesianController(
        string name,
        IConnection conn,
        IFirmwareApi api,
        MachineContext context,
        MachineModel model = MachineModel.None)
    {
        Name = name;
        Model = model;
        Connection = conn;
        Api = api;
        Context = context;

        // STREAMING TELEMETRY INTERPRETER START
        _telemetrySubscription = Connection.TelemetryReceived.Subscribe(msg => {
            Context.Interpreter.Interpret(msg);
        });
        
        // COMMAND RESPONSE INTERPRETER START
        _commandResponseSubscription = Connection.CommandResponseReceived.Subscribe(msg => {
    Context.Interpreter.InterpretComplete(msg);
});
    }

    /// <summary>
    /// This releases only the two subscriptions. Connection, Api and Context are not disposed here,
    /// so the connection itself stays open.
    /// </summary>
    public void Dispose()
    {
        // Unhooks the controller completely from the connection's streams
        _telemetrySubscription?.Dispose();
        _commandResponseSubscription?.Dispose();
    }
}
