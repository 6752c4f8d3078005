using System;

namespace brirelio.DataTransfer
{
    /// <summary>
    /// One record received from a sensor or collector.
    /// </summary>
    public interface IMessage
    {
        long Id { get; }
        DateTime Time { get; }

        /// <summary>
        /// The record's text.
        /// </summary>
        string RawString { get; }
    }
}
