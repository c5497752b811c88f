// The stand-ins use fixed ports and the machines allow one instance per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
