using System;

namespace Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid
{
    /// <summary>
    /// This interface defines an application messenger (APPMSG1) interface for sending and receiving data via 
    /// Agilent proprietary Rapid application messenger protocol.
    /// </summary>
    public interface IRapidConnection
    {
        /// <summary>
        /// This indicates whether the rapid connection is fixed length connection.
        /// This might be variable length or fixed length connection.
        /// </summary>
        bool IsFixedLengthConnection
        { get; set; }

        /// <summary>
        /// Record size in bytes. 
        /// Rapid has SOF & EOF indicators to delineate messages.But, 
        /// option to reduce the Rapid overheard, SOF & EOF must be supplanted by a 4 byte length element in the header 
        /// for variable length records,or header can just contain the "fixed" length for fixed length records.
        /// </summary>
        int RecordSize
        { get; set; }

        /// <summary>
        /// It sends data. 
        /// This is the phys max number of bytes written, it might be greater than the number of the bytes actually queued.
        /// </summary>
        /// <param name="data">A pointer to data to send from the user's buffer.</param>
        /// <param name="length">The size of buffer pointed to by data (in bytes).</param>
        /// <param name="timeOut_ms">Timeout value in miliseconds to wait for RapidDebug to add the data into queue.
        /// Timeout is the time in ms between attempts to enqueue the data into mailbox queue</param>
        /// <returns>The number of characters that were actually written.</returns>
        int Send(byte[] data, int length, int timeOut_ms);
        
        /// <summary>
        /// It receives data. Data may come in fragments and a recieved requeste might return only part of the fragment.
        /// In that case the following reads are guranteed to return the next buffer in the stream until all 
        /// fragments have been read.
        /// </summary>
        /// <param name="data">Buffer to receive the bytes placed on the queue by RapidDebug.</param>
        /// <param name="maxLength">Not just the max byte count, but an exact count for fixed length connections.
        /// It's the size of the data buffer pointed to by the data pointer.</param>
        /// <param name="timeOut_ms">Timeout value in miliseconds to wait for RapidDebug. 
        /// If no timeout is specified, function will bloack until RapidDebug add data to queue.</param>
        /// <returns>The number of bytes that were actually read.</returns>
        int Receive(out byte[] data, int maxLength, int timeOut_ms);

        /// <summary>
        /// Open the connection to the instrument.
        /// </summary>
        void Open();

        /// <summary>
        /// Close the connection.
        /// </summary>
        void Close();

        /// <summary>
        /// Returns true if the connection is open.
        /// </summary>
        /// <returns>True if the connection to the instrument is open.</returns>
        bool IsOpen();
    }

}
