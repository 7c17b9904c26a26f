// The stores find their folder through process-wide environment variables, which each test
// points at its own temporary folder, so tests must not run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
