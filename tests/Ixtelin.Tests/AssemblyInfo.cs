using Xunit;

// Windows, the cloud stand-in and the registry are shared by the tests: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
