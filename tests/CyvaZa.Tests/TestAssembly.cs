// Tests change process-wide state (HOME, PATH, SEARXNG_ENDPOINT), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
