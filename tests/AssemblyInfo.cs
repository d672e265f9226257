// The stick stand-in is one device per process behind the named mutex "XmcCommander": no test runs in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
