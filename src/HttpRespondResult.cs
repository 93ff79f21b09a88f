/*
 * Carries a response body stream with its status, success flag, file name and declared length.
 */
using System.IO;

namespace OpenApplicationUpdater
{
    internal class HttpRespondResult
    {
        internal Stream Content { get; set; }
        internal string StatusCode { get; set; }
        internal bool IsSuccess { get; set; }
        internal string FileName { get; set; }
        internal long ContentLength { get; set; }
    }
}
