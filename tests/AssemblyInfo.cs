using Xunit;

// The stand-in for Unity and KSP is one static world: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
