// Lang.Current and the launcher update's in-use set are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
