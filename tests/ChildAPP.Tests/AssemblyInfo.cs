using Xunit;

// The tests share the Unity stand-in's one world and the scripts' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
