// The program keeps process-wide state (the brand identity, the language, environment settings
// that point at stand-ins), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
