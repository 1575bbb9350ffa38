// The forms' tests share one Windows Forms session: a modal dialog in one test would disable the
// windows of another running beside it, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
