using Xunit;

// The game keeps its state in statics, as the engine's player loop does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
