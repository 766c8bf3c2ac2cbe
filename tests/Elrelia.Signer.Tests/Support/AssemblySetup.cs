using Xunit;

// The tests share the configuration files of the application data folder, the TreeLogger and the tokens.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
