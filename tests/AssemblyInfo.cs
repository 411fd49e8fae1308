using Xunit;

// The tests share one database and one port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
