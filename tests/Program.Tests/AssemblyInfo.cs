using Xunit;

// The managers of 003 are singletons: the tests take them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
