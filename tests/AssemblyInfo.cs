// The parts read their folders and servers from environment variables, which are shared by the
// whole process: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
