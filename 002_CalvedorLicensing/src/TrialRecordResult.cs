namespace Calvedor.Licensing
{
    /// <summary>
    /// Outcome of TrialCounter.RecordSuccessfulOutput: Success is false when the count did not
    /// advance or reached no store.
    /// </summary>
    public sealed class TrialRecordResult
    {
        public TrialRecordResult(bool success, int used, int storesWritten, int storeCount, int maxOutputs)
        {
            Success = success;
            Used = used;
            StoresWritten = storesWritten;
            StoreCount = storeCount;
            MaxOutputs = maxOutputs;
        }

        public bool Success { get; }
        public int Used { get; }
        public int StoresWritten { get; }
        public int StoreCount { get; }
        public int MaxOutputs { get; }
    }
}
