using Xunit;

// Mono's assembly loader is not safe when several test classes load the parts at once; run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
