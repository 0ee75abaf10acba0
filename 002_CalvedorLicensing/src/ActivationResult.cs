namespace Calvedor.Licensing
{
    public sealed class ActivationResult
    {
        public ActivationOutcome Outcome { get; internal set; }
        public bool Ok => Outcome == ActivationOutcome.Ok;
        /// <summary>The verified licence of a successful activate or validate.</summary>
        public LicenseBlob Blob { get; internal set; }
        /// <summary>The error's "message" from the server, if any.</summary>
        public string ServerText { get; internal set; }
        /// <summary>0 when no answer came.</summary>
        public int HttpStatus { get; internal set; }
    }
}
