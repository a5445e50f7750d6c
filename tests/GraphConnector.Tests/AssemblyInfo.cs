using Xunit;

// Tests share static state (the application configuration copy, NLog, caches), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
