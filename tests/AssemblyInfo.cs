using Xunit;

// The engine keeps its files under the working directory, which is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
