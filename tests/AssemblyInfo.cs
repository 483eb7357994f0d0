using Xunit;

// The tests share one stand-in server and one display: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
