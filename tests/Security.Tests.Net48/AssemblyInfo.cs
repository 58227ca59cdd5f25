using Xunit;

// Tests start programs, ports and pipes of their own: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
