using Xunit;

// The licence state and the active document are process-wide, as in the host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
