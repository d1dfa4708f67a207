using Xunit;

// The engine keeps singletons (factories, the file system, the thread manager) and tests change the
// current directory, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
