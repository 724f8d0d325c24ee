/*
 * Tests the GRBL job streamer against a link whose controller replies are pushed by hand, and the
 * decoding of status-report state fields. Sent lines are counted under the list's lock because the
 * streamer adds them from its own task while the test reads the count.
 */
using System.Reactive.Subjects;
using DorleLix.Modules.Cartesian.Services.Machine.Api;
using DorleLix.Modules.Cartesian.Services.Machine.Context;
using DorleLix.Modules.Shared.Services.Machine.Connection;
using Xunit;
using static DorleLix.Modules.Cartesian.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.Cartesian;

public class JobStreamerTests
{
    /// <summary>A serial link whose controller answers only when the test says so.</summary>
    private sealed class Link : IConnection
    {
        public readonly Subject<string> Replies = new();
        public readonly List<string> Sent = new();
        public IObservable<string> MessageReceived => Replies;
        public void Connect() { }
        public Task DisconnectAsync() => Task.CompletedTask;
        public void SendCommand(string command) { lock (Sent) Sent.Add(command); }
        public void CancelPendingCommands() { }
        public Task UploadFile(string fileName, string content, IProgress<int> progress) => Task.CompletedTask;
        public int Count { get { lock (Sent) return Sent.Count; } }
    }

    [Fact]
    public async Task Lines_wait_for_room_in_the_controller_buffer_and_an_error_answer_frees_it_too()
    {
        var link = new Link();
        // With its newline, each line takes 31 bytes. Three lines use 93 bytes, and a fourth would
        // make 124, over 120, so three go out before any reply.
        var line = "G1 X10.000 Y10.000 F3000 S1000"; // 30 characters and a newline: three fit in 120 bytes
        var run = new GrblJobStreamer(link).RunAsync(string.Join("\n", Enumerable.Repeat(line, 5)));
        await Task.Delay(300);
        Assert.Equal(3, link.Count);

        // An ok frees one line's 31 bytes, so the fourth line fits. The error reply below must
        // free room the same way, letting the fifth go.
        link.Replies.OnNext("ok\r\n");
        await Task.Delay(300);
        Assert.Equal(4, link.Count);
        link.Replies.OnNext("error:22\r\n");
        await Task.Delay(300);
        Assert.Equal(5, link.Count);
        // Three more replies answer the three lines still counted in the buffer, and only then
        // does the run complete with true.
        foreach (var _ in Enumerable.Range(0, 3)) link.Replies.OnNext("ok\r\n");
        Assert.True(await run);
    }

    /// <summary>
    /// Fields with a colon code are decoded by their prefix. Door:1 becomes DoorOpen, both Hold:0
    /// and Sen:2 become Hold, and Sleep maps to Closed.
    /// </summary>
    [Theory]
    [InlineData("Idle", MachineState.Idle)]
    [InlineData("Run", MachineState.Run)]
    [InlineData("Door:1", MachineState.DoorOpen)]
    [InlineData("Hold:0", MachineState.Hold)]
    [InlineData("Sen:2", MachineState.Hold)]
    [InlineData("Alarm", MachineState.Alarm)]
    [InlineData("Sleep", MachineState.Closed)]
    public void Status_report_states_map_to_machine_states(string field, MachineState expected)
    {
        Assert.Equal(expected, Interpreter.DecodeState(field));
    }
}
