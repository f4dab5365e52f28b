using System;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// The chosen model cannot run on this PC, for example because it needs a 64-bit process.
    /// Retrying won't help; choosing a different model does.
    /// </summary>
    public sealed class ModelNotSupportedException : Exception
    {
        /// <summary>
        /// Callers should treat this as a reason to change the model, not to retry.
        /// </summary>
        public ModelNotSupportedException(string message) : base(message) { }
    }
}
