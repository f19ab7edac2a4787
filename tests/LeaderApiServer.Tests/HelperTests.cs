using System.Globalization;
using System.Text;
using Leader.Services;

namespace LeaderApiServer.Tests;

public class HelperTests
{
    [Fact]
    public async Task TaskWaiter_ends_waits_by_type_and_by_id_with_their_results()
    {
        IDisposable waiter = new TaskWaiter();
        var w = (TaskWaiter)waiter;

        var byType = w.WaitResult<string>(timeout: 5000);
        Assert.True(w.Contains<string>());
        Assert.Null(await w.WaitResult<string>(timeout: 5000)); // already waited on
        Assert.False(w.TrySetResult(1));                        // no wait for an int
        Assert.True(w.TrySetResult("text"));
        Assert.Equal("text", await byType);

        var byId = w.WaitResult<string>(7, 5000);
        Assert.True(w.Contains(7));
        Assert.Null(await w.WaitResult<string>(7, 5000));
        Assert.True(w.TrySetResult(7, "seven"));
        Assert.Equal("seven", await byId);

        var fallback = w.WaitResult<string>(timeout: 5000);
        Assert.True(w.TrySetResult(0, "by type"));
        Assert.Equal("by type", await fallback);

        Assert.Null(await w.WaitResult<string>(timeout: 50, exception: false));
        await Assert.ThrowsAsync<TimeoutException>(() => w.WaitResult<string>(8, 50));

        var cancelled = w.WaitResult<string>(9, 5000);
        waiter.Dispose();
        await Assert.ThrowsAsync<TaskCanceledException>(() => cancelled);
    }

    [Fact]
    public async Task TaskFactory_WaitResult_ends_with_its_callback_or_times_out()
    {
        Assert.Equal(5, await Task.Factory.WaitResult<int>(s => Task.Run(() => s.SetResult(5)), 5000));
        Assert.Equal(0, await Task.Factory.WaitResult<int>(50, false));
        await Assert.ThrowsAsync<TimeoutException>(() => Task.Factory.WaitResult<int>(50));
    }

    [Fact]
    public void GetEncoding_registers_the_code_pages_and_gives_null_for_an_unknown_name()
    {
        Assert.Equal(932, Encoding.UTF8.GetEncoding("shift_jis").CodePage);
        Assert.Null(Encoding.UTF8.GetEncoding("no-such-encoding"));
    }

    [Fact]
    public void VersionValue_tells_each_change_once()
    {
        var v = new VersionValue<List<int>>();
        Assert.False(v.IsChange());
        v.Change();
        Assert.True(v.IsChange());
        Assert.False(v.IsChange());

        var mine = 0;
        v.Change();
        Assert.True(v.Compare(ref mine));
        Assert.Equal(2, mine);
        Assert.False(v.Compare(ref mine));
    }

    [Fact]
    public void Parent_goes_from_a_culture_to_the_invariant_culture()
    {
        Assert.Equal(["ja-JP", "ja", ""], CultureInfo.GetCultureInfo("ja-JP").Parent().Select(c => c.Name));
    }
}
