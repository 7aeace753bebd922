// The device stand-ins are shared by the whole test process: run one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
