using Xunit;

// Mono's Windows Forms drives one X connection and is not safe for windows made on several threads
// at once, so the test classes, which all open windows, run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
