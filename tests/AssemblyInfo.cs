// Windows Forms under Mono runs one message loop per process; tests that build forms must not overlap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
