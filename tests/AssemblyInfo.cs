using Xunit;

// The tests share the machine-wide registry, the stand-in Exchange organisation file and the scanner stand-in's settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
