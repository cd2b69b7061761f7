using Xunit;

// The engine's state is global, as Unity's is: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
