/*
 * Common contract for the registry and file counter stores that TrialCounter reads, writes and
 * probes.
 */
namespace Calvedor.Licensing
{
    internal interface ICounterStore
    {
        string Label { get; }

        bool Optional { get; }

        string Read();

        void Write(string payload);

        bool Probe(out string reason);

        string DescribeWriteFailure();
    }
}
