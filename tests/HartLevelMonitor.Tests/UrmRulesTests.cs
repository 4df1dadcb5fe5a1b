/*
 * Checks the URM special-protocol client against a scripted transport from Replies, which records
 * each frame sent and answers from a queue of (response code, data) pairs, then fails once the
 * queue is empty. The session tests cover polling, refused input, failure codes, an immediate
 * result and disposal with a call queued, and the last test checks unit-code scaling and length
 * conversion.
 */
using HartLevelMonitor.Core;
using HartLevelMonitor.UI.Helpers;
using HartLevelMonitor.UI.Modules.Urm.Services;
using Xunit;

namespace HartLevelMonitor.Tests;

/// <summary>Rules the module jobs rest on: the URM command-128 session and the length units.</summary>
public class UrmRulesTests
{
    [Fact]
    public async Task SessionPollsWhilePendingAndReturnsTheResult()
    {
        var sent = new List<byte[]?>();
        // Codes 33 and 34 keep the session polling, and the third reply, with code 0, carries the
        // data from which ErrorFlags is read as 5.
        using var client = new UrmSpecialProtocolClient(Replies(sent, (33, []), (34, []), (0, [2, 0, 0, 5, 0, 0, 0])));
        var result = await client.ReadErrorFlagsAsync();
        Assert.True(result.Success, result.Message);
        Assert.Equal(5u, result.ErrorFlags);
        // The request, then empty polls.
        Assert.Equal(new byte[] { 2, 0 }, sent[0]);
        // Each poll after the request passes a null frame, so two pending replies leave exactly
        // two nulls.
        Assert.Equal(new byte[]?[] { null, null }, sent.Skip(1));
    }

    [Fact]
    public async Task SessionFailsWithoutPathReplyOrSuccessAndTakesAnImmediateResult()
    {
        var sent = new List<byte[]?>();
        using (var client = new UrmSpecialProtocolClient(Replies(sent)))
        {
            // An empty path is refused before anything is sent; a lost reply is a transport failure.
            Assert.Equal(5, (await client.ExecuteAsync([])).StatusCode);
            Assert.Empty(sent);
            // With no replies queued the transport fails, which the client reports as status 0xFF.
            Assert.Equal(0xFF, (await client.ExecuteAsync([2, 0])).StatusCode);
        }

        using (var client = new UrmSpecialProtocolClient(Replies(sent, (36, []))))
        {
            var failed = await client.ExecuteAsync([2, 0]);
            Assert.False(failed.Success);
            // Code 36 ends the session at once and comes back as the status code.
            Assert.Equal(36, failed.StatusCode);
        }

        // A first reply that already holds the result, then «nothing pending»: that result stands.
        using (var client = new UrmSpecialProtocolClient(Replies(sent, (0, [3, 0x11, 0x3C, 0x5A]), (5, []))))
        {
            var immediate = await client.ExecuteAsync([3, 0x11]);
            Assert.True(immediate.Success);
            Assert.Equal(new byte[] { 3, 0x11, 0x3C, 0x5A }, immediate.Payload);
        }
    }

    [Fact]
    public async Task DisposeDuringASessionClosesTheSessionWaitingBehindIt()
    {
        var reply = new TaskCompletionSource<UrmCommandResult>();
        // Every call gets the same incomplete task, so the first call stays mid-session until
        // SetResult.
        var client = new UrmSpecialProtocolClient((_, _) => reply.Task);
        var running = client.ExecuteAsync([2, 0]);
        var waiting = client.ExecuteAsync([2, 0]);
        // Dispose runs while one call waits on the transport and another waits behind it.
        client.Dispose();
        reply.SetResult(UrmCommandResult.Fail("нет ответа"));
        Assert.Equal("нет ответа", (await running).Message);
        // The 5-second delay makes a hung waiting call fail the test instead of blocking it.
        Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(5000)));
        Assert.Equal("Сессия спецпротокола закрыта.", (await waiting).Message);
    }

    [Fact]
    public void LengthsScaleByTheirUnitCodes()
    {
        // PV in metres (45) comes as millimetres; centimetres (48) too.
        Assert.Equal(1500f, new HartResponse { Data = [45, 0x3F, 0xC0, 0, 0] }.ParsePrimaryVariable());
        Assert.Equal(15f, new HartResponse { Data = [48, 0x3F, 0xC0, 0, 0] }.ParsePrimaryVariable());
        Assert.True(LengthUnitConverter.IsLengthUnit(45));
        Assert.False(LengthUnitConverter.IsLengthUnit(43));
        var feet = LengthUnitConverter.GetUnitByCode(44);
        // 10 feet times 0.3048 gives 3.048 metres, and converting back gives 10, both to three
        // decimals.
        Assert.Equal(3.048f, LengthUnitConverter.ConvertToMeters(10f, feet), 3);
        Assert.Equal(10f, LengthUnitConverter.ConvertFromMeters(3.048f, feet), 3);
    }

    /// <summary>A command-128 transport that answers with the given replies in turn, then nothing.</summary>
    private static Func<byte[]?, CancellationToken, Task<UrmCommandResult>> Replies(
        List<byte[]?> sent, params (byte Code, byte[] Data)[] replies)
    {
        // One queue serves every call through the delegate, so replies are used in order across
        // requests and polls.
        var queue = new Queue<(byte Code, byte[] Data)>(replies);
        return (frame, _) =>
        {
            sent.Add(frame);
            // The var pattern always matches and only unpacks the dequeued pair, so the result is
            // a failure only when the queue is empty.
            return Task.FromResult(queue.Count > 0 && queue.Dequeue() is var (code, data)
                ? UrmCommandResult.Ok(response: new HartResponse { ResponseCode = code, Data = data })
                : UrmCommandResult.Fail("нет ответа"));
        };
    }
}
