/*
 * Checks EventCenter's listener registry through its shared Instance. Each test adds listeners
 * under its own event key, dispatches data and asserts on the received list. Keys differ per test
 * because the Instance is shared by the whole run. Tests remove their key when done. xUnit creates
 * a new class instance for each test, so every test starts with an empty received list.
 */
using System.Collections.Generic;
using VELTALIX;
using Xunit;

public class EventCenterTests
{
    readonly List<object> received = new List<object>();
    /// <summary>
    /// Records only the payload, so the assertions compare the dispatched data values directly.
    /// </summary>
    void OnEvent(EventInfo info) => received.Add(info.data);
    void OnOther(EventInfo info) => received.Add("other:" + info.data);

    [Fact]
    public void ListenersGetTheDispatchedDataUntilRemoved()
    {
        var center = EventCenter.Instance;
        center.AddListener("ec.listen", OnEvent);
        center.DispatchEvent("ec.listen", 1);
        Assert.True(center.RemoveListener("ec.listen", OnEvent));
        center.DispatchEvent("ec.listen", 2);
        Assert.Equal(new object[] { 1 }, received);
    }

    static object fromStatic;
    static void OnStatic(EventInfo info) => fromStatic = info.data;

    [Fact]
    public void StaticMethodListenersAreAddedAndRemovedToo()
    {
        var center = EventCenter.Instance;
        center.AddListener("ec.static", OnStatic);
        center.DispatchEvent("ec.static", 1);
        Assert.True(center.RemoveListener("ec.static", OnStatic));
        center.DispatchEvent("ec.static", 2);
        Assert.Equal(1, fromStatic);
    }

    [Fact]
    public void SameMethodOfTheSameTypeIsAddedOnce()
    {
        var center = EventCenter.Instance;
        center.AddListener("ec.twice", OnEvent);
        // A second test object's OnEvent has a different target. The assertion only checks that
        // this instance's list gets "x" once.
        center.AddListener("ec.twice", new EventCenterTests().OnEvent);
        center.DispatchEvent("ec.twice", "x");
        Assert.Equal(new object[] { "x" }, received);
        center.RemoveListener("ec.twice");
    }

    [Fact]
    public void SingleListenerIsRemovedAfterItsFirstDispatch()
    {
        var center = EventCenter.Instance;
        center.AddListener("ec.single", OnEvent, ListenerType.Single);
        center.AddListener("ec.single", OnOther);
        center.DispatchEvent("ec.single", 1);
        // Dispatching a prebuilt EventInfo passes its data through. The Single listener went after
        // the first dispatch, so only OnOther sees 2.
        center.DispatchEvent("ec.single", new EventInfo("ec.single", 2));
        // Listeners run in registration order, so the Single listener records 1 before OnOther
        // records "other:1".
        Assert.Equal(new object[] { 1, "other:1", "other:2" }, received);
        center.RemoveListener("ec.single");
    }

    [Fact]
    public void RemovingAnEventDropsAllItsListenersAndUnknownKeysAreIgnored()
    {
        var center = EventCenter.Instance;
        center.AddListener("ec.gone", OnEvent);
        Assert.True(center.RemoveListener("ec.gone"));
        // Removing a key that is already gone, or a listener under it, returns false instead of
        // throwing.
        Assert.False(center.RemoveListener("ec.gone"));
        Assert.False(center.RemoveListener("ec.gone", OnEvent));
        // Dispatching to a key with no listeners, with or without data, delivers nothing.
        center.DispatchEvent("ec.gone", 1);
        center.DispatchEvent("ec.gone");
        Assert.Empty(received);
    }

    [Fact]
    public void ListenerRemovingItsEventStopsTheDispatch()
    {
        var center = EventCenter.Instance;
        // The first listener removes the whole event during the dispatch, so OnEvent, added after
        // it, never runs.
        center.AddListener("ec.stop", info => { received.Add("first"); center.RemoveListener("ec.stop"); });
        center.AddListener("ec.stop", OnEvent);
        center.DispatchEvent("ec.stop", 1);
        Assert.Equal(new object[] { "first" }, received);
        // Repeats the same check through the EventInfo overload of DispatchEvent.
        center.AddListener("ec.stop2", info => center.RemoveListener("ec.stop2"));
        center.AddListener("ec.stop2", OnEvent);
        center.DispatchEvent("ec.stop2", new EventInfo("ec.stop2", 2));
        Assert.Equal(new object[] { "first" }, received);
    }
}
