using Xunit;

// The stand-in's devices file is named by one environment variable for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
