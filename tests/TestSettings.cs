using Xunit;

// The parts keep their options in statics (StartupBase.Options, Sys.Option): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
