using Xunit;

// The library keeps process-wide singletons (configuration, testing properties, event log), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
