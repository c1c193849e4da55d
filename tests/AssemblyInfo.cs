// Harmony patches and the game's singletons are process-wide: tests run one at a time.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
