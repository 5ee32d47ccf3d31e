using System.IO;
using System;

namespace Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid
{
	/// <summary>
	/// Represents a request message to send to the driver to request a measurement of a variable.
	/// </summary>
	public class Request
	{
		// Private data members
		byte[] messageBytes;
		/// <summary>
		/// messageLength counts the bytes written so far and must stay equal to the writer's
		/// position. The typed writes check it against messageMaxLength before writing.
		/// </summary>
		int messageLength;
		int messageMaxLength;
		BinaryWriter writer;

		/// <summary>
		/// Constructs an instance of the <see cref="Request"/> class.
		/// </summary>
		/// <param name="appId">Application ID of the measurement service requested.</param>
		/// <param name="seqNo">Unique identifying number to match up this request with the resposne.</param>
		/// <param name="maxLen">Maximum number of bytes that this message can contain.</param>
		public Request(int appId, int seqNo, int maxLen)
		{
			// The buffer is fixed at maxLen because the MemoryStream over it cannot grow. The
			// 8-byte header of appId and seqNo is written here. A maxLen below 8 throws "Message
			// overflow", and a negative one fails when allocating the array.
			messageBytes = new byte[maxLen];
			messageMaxLength = maxLen;
			messageLength = 0;
			writer = new BinaryWriter(new MemoryStream(messageBytes));
			write(appId);
			write(seqNo);
		}

		/// <summary>
		/// Maximum length of the message.
		/// </summary>
		public int MaxLength
		{
			get { return messageMaxLength; }
		}

		/// <summary>
		/// Bytes of the request.
		/// </summary>
		public byte[] Data
		{
			// Returns the whole buffer, unused tail included. Only the first Length bytes belong
			// to the message.
			get { return messageBytes; }
		}

		/// <summary>
		/// Length of the request in bytes.
		/// </summary>
		public int Length
		{
			get { return messageLength; }
		}

		/// <summary>
		/// Writes an integer into the message.
		/// </summary>
		/// <param name="val">Value to write.</param>
		public void write(int val)
		{
			int remainingSpace = messageMaxLength - messageLength;
			int tmpLength = 4;
			if (remainingSpace >= tmpLength)
			{
				// BinaryWriter writes little-endian, 4 bytes for an int.
				writer.Write(val);
				messageLength += tmpLength;
			}
			else
			{
				throw new Exception("Message overflow");
			}
		}

		/// <summary>
		/// Writes a boolean into the message.
		/// </summary>
		/// <param name="val">Value to write.</param>
		public void write(bool val)
		{
			// A bool takes a full 4-byte int, either 1 or 0.
			int tmpVal = (byte)(val ? 1 : 0);
			write(tmpVal);
		}

		/// <summary>
		/// Writes a string into the message.
		/// </summary>
		/// <param name="val">Value to write</param>
		public void write(string val)
		{
			// Each char is cut to its low 8 bits. A null string throws on val.Length.
			int strLen = val.Length;
			int remainingSpace = messageMaxLength - messageLength;

			if (remainingSpace >= 4+strLen)
			{
				messageLength += 4 + strLen;
				writer.Write(strLen);
				foreach(char c in val)
				{
					byte b = (byte)c;
					writer.Write(b);
				}
				// padLen is 1 to 4, never 0: a length that is already a multiple of 4 gets 4 zero
				// bytes. Example: "abc" takes 4 + 3 + 1 = 8 bytes, and "abcd" takes 4 + 4 + 4 =
				// 12.
				int padLen = 4 - strLen % 4;		// RBcode expects all strings to be padded to make them 4 bytes
				for (int j = 0; j < padLen; j++)	// aligned.
				{
					writer.Write((byte)0);
					messageLength++;
				}
			}
			else
			{
				throw new System.Exception("Message overflow");
			}
		}

		/// <summary>
		/// Writes a unsigned int into the message.
		/// </summary>
		/// <param name="val">Value to write.</param>
		public void write(uint val)
		{
			// In the default unchecked context the cast keeps the bit pattern, so values above
			// int.MaxValue go out as the same 4 bytes.
			write((int)val);
		}

		/// <summary>
		/// Writes a double into the message.
		/// </summary>
		/// <param name="val">Value to write.</param>
		public void write(double val)
		{
			int remainingSpace = messageMaxLength - messageLength;
			int tmpLength = 8;
			if (remainingSpace >= tmpLength)
			{
				writer.Write(val);
				messageLength += tmpLength;
			}
			else
			{
				throw new System.Exception("Message overflow");
			}
		}

		/// <summary>
		/// Writes a float into the message.
		/// </summary>
		/// <param name="val">Value to write.</param>
		public void write(float val)
		{
			int remainingSpace = messageMaxLength - messageLength;
			int tmpLength = 4;
			if (remainingSpace >= tmpLength)
			{
				writer.Write(val);
				messageLength += tmpLength;
			}
			else
			{
				throw new System.Exception("Message overflow");
			}
		}

		/// <summary>
		/// Writes an array of bytes.
		/// </summary>
		/// <param name="src"><see cref="Byte"/> array containing values to write.</param>
		/// <param name="srcOffset">Starting index in <paramref name="src"/> to read from.</param>
		/// <param name="count">Number of elements to read from <paramref name="src"/>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="src"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="srcOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="src"/> does not have elements starting at <paramref name="srcOffset"/> and continuing for <paramref name="count"/> items.</exception>
		/// <exception cref="NotSupportedException"><see cref="Request"/> does not have room for <paramref name="count"/> items.</exception>
		public void Write(byte[] src, int srcOffset, int count)
		{
			// This method has no space check of its own. The stream's fixed capacity rejects an
			// oversized write with NotSupportedException, and messageLength only advances after
			// the write succeeds.
			writer.Write(src, srcOffset, count);
			messageLength += count;
		}

		/// <summary>
		/// Writes an array of 32-bit integers.
		/// </summary>
		/// <param name="src"><see cref="Int32"/> array containing values to write.</param>
		/// <param name="srcOffset">Starting index in <paramref name="src"/> to read from.</param>
		/// <param name="count">Number of elements to read from <paramref name="src"/>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="src"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="srcOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="src"/> does not have elements starting at <paramref name="srcOffset"/> and continuing for <paramref name="count"/> items.</exception>
		/// <exception cref="Exception"><see cref="Request"/> does not have room for <paramref name="count"/> items.</exception>
		public void Write(int[] src, int srcOffset, int count)
		{
			if (src == null) throw new ArgumentNullException("src");
			if (srcOffset < 0) throw new ArgumentOutOfRangeException("srcOffset");
			if (count < 0) throw new ArgumentOutOfRangeException("count");
			if (src.Length - srcOffset < count) throw new ArgumentException("Source array has insufficient elements to copy.");

			int remainingSpace = messageMaxLength - messageLength;
			int tmpLength = count * 4;
			// Space is checked for the whole array before the first element is written, so an
			// overflow leaves the message unchanged.
			if (remainingSpace >= tmpLength)
			{
				while(count > 0) { writer.Write(src[srcOffset++]); count--; }
				messageLength += tmpLength;
			}
			else
			{
				throw new System.Exception("Message overflow");
			}
		}

		/// <summary>
		/// Writes an array of 32-bit unsigned integers.
		/// </summary>
		/// <param name="src"><see cref="System.UInt32"/> array containing values to write.</param>
		/// <param name="srcOffset">Starting index in <paramref name="src"/> to read from.</param>
		/// <param name="count">Number of elements to read from <paramref name="src"/>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="src"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="srcOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="src"/> does not have elements starting at <paramref name="srcOffset"/> and continuing for <paramref name="count"/> items.</exception>
		/// <exception cref="Exception"><see cref="Request"/> does not have room for <paramref name="count"/> items.</exception>
		public void Write(uint[] src, int srcOffset, int count)
		{
			if (src == null) throw new ArgumentNullException("src");
			if (srcOffset < 0) throw new ArgumentOutOfRangeException("srcOffset");
			if (count < 0) throw new ArgumentOutOfRangeException("count");
			if (src.Length - srcOffset < count) throw new ArgumentException("Source array has insufficient elements to copy.");

			int remainingSpace = messageMaxLength - messageLength;
			int tmpLength = count * 4;
			if (remainingSpace >= tmpLength)
			{
				while(count > 0) { writer.Write(src[srcOffset++]); count--; }
				messageLength += tmpLength;
			}
			else
			{
				throw new System.Exception("Message overflow");
			}
		}

		/// <summary>
		/// Writes an array of single-precision floating-point values.
		/// </summary>
		/// <param name="src"><see cref="System.Single"/> array containing values to write.</param>
		/// <param name="srcOffset">Starting index in <paramref name="src"/> to read from.</param>
		/// <param name="count">Number of elements to read from <paramref name="src"/>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="src"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="srcOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="src"/> does not have elements starting at <paramref name="srcOffset"/> and continuing for <paramref name="count"/> items.</exception>
		/// <exception cref="Exception"><see cref="Request"/> does not have room for <paramref name="count"/> items.</exception>
		public void Write(float[] src, int srcOffset, int count)
		{
			if (src == null) throw new ArgumentNullException("src");
			if (srcOffset < 0) throw new ArgumentOutOfRangeException("srcOffset");
			if (count < 0) throw new ArgumentOutOfRangeException("count");
			if (src.Length - srcOffset < count) throw new ArgumentException("Source array has insufficient elements to copy.");

			int remainingSpace = messageMaxLength - messageLength;
			int tmpLength = count * 4;
			if (remainingSpace >= tmpLength)
			{
				while(count > 0) { writer.Write(src[srcOffset++]); count--; }
				messageLength += tmpLength;
			}
			else
			{
				throw new System.Exception("Message overflow");
			}
		}
	}

	/// <summary>
	/// Represents a response to a request message for a measurement of a variable.
	/// </summary>
	public class Response
	{
		byte[] response;
		int responseLength;
		/// <summary>
		/// readPointer mirrors the reader's position and is what the bounds checks use. Every read
		/// must advance both.
		/// </summary>
		int readPointer;
		BinaryReader reader;

		/// <summary>
		/// Constructs a <see cref="Response"/> object.
		/// </summary>
		/// <param name="response">Byte array for the response.</param>
		/// <param name="responseLength">Length of the <paramref name="response"/> byte array.</param>
		public Response(byte[] response, int responseLength)
		{
			this.response = response;
			this.responseLength = responseLength;
			this.readPointer = 0;
			// The reader only sees the first responseLength bytes. This throws if responseLength
			// exceeds the array length.
			this.reader = new BinaryReader(new MemoryStream(response, 0, responseLength));
		}

		/// <summary>
		/// Length of the response in bytes.
		/// </summary>
		public int Length
		{
			get { return responseLength; }
		}

		/// <summary>
		/// Resets the reader to the beginning of the response, so that parameters can be re-read from the message.
		/// Useful if the different information about the response is needed.
		/// </summary>
		public void resetReader()
		{
			// Stream position and readPointer must be reset together, or later bounds checks go
			// wrong.
			reader.BaseStream.Position = 0;
			readPointer = 0;
		}

        /// <summary>
        /// Reads an integer from the response.
        /// </summary>
        /// <returns></returns>
		public int readint()
		{
			// With fewer than 4 bytes left this returns 0 without advancing, so a real 0 and a
			// truncated response look the same.
			if (responseLength-readPointer >= 4)
			{
				readPointer += 4;
				return reader.ReadInt32();
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Reads an unsigned integer from the response.
		/// </summary>
        /// <returns></returns>
		public uint readuint()
		{
			if (responseLength-readPointer >= 4)
			{
				readPointer += 4;
				return reader.ReadUInt32();
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Reads an double from the response.
		/// </summary>
		/// <returns></returns>
		public double readdouble()
		{
			// Needs 8 bytes. Otherwise it returns 0 and leaves the position unchanged.
			if (responseLength-readPointer >= 8)
			{
				readPointer += 8;
				return reader.ReadDouble();
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Reads a boolean from the response.
		/// </summary>
		/// <returns></returns>
		public bool readbool()
		{
			// Any non-zero int is true, and a missing value reads as false.
			int tmpInt = readint();
			return (tmpInt != 0);
		}

		/// <summary>
		/// Reads a string from the response.
		/// </summary>
		/// <returns></returns>
		public string readstring()
		{
			if (responseLength - readPointer >= 4)
			{
				readPointer += 4;

				int strLen = reader.ReadInt32();
				// The length is clamped to 0..responseLength here, and again to the remaining
				// bytes below, so a corrupt length cannot read characters past the end.
				if (strLen < 0) strLen = 0;
				if (strLen > responseLength) strLen = responseLength;
				int remainingBytes = responseLength - readPointer;

				if (strLen == 0)
					return "";
				else
				{
					if (remainingBytes < strLen) strLen = remainingBytes;
					char[] charArray = new char[strLen];
					for (int i = 0; i < strLen; i++)
					{
						// Each byte becomes the char with the same code, mirroring the writer's
						// 8-bit truncation.
						charArray[i] = (char)reader.ReadByte();
					}

					// Same 1-to-4 pad rule as Request.write(string). A length of 3 consumes 4 + 3
					// + 1 = 8 bytes in all.
					int padLen = 4 - strLen % 4;		// RBcode expects all strings to be padded to make them 4 bytes
					for (int j = 0; j < padLen; j++)	// aligned
					{
						reader.ReadByte();
						strLen++;
					}

					readPointer += strLen;

					return new string(charArray);
				}
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Reads a float from the response.
		/// </summary>
		/// <returns></returns>
		public float readfloat()
		{
			if (responseLength-readPointer >= 4)
			{
				readPointer += 4;
				return reader.ReadSingle();
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Reads a block of bytes from the response, at a given position, and writes it into a given 
		/// array starting at a given position.
		/// </summary>
		/// <param name="dst">Array containing destination data.</param>
		/// <param name="dstOffset">Index in <paramref name="dst"/> where read data is written.</param>
		/// <param name="count">Number of bytes to read from response.</param>
		/// <returns>Number of bytes read.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="dst"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="dstOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="dst"/> has length minus <paramref name="dstOffset"/> is less than <paramref name="count"/>.</exception>
		public int Read(byte[] dst, int dstOffset, int count)
		{
			// May return fewer than count near the end. readPointer advances by what was actually
			// read.
			int retCount = reader.BaseStream.Read(dst, dstOffset, count);
			readPointer += retCount;
			return retCount;
		}

		/// <summary>
		/// Reads a block of 32-bit integers from the response, and writes data into a given array starting at 
		/// a given position.
		/// </summary>
		/// <param name="dst"><see cref="System.Int32"/> array containing destination data.</param>
		/// <param name="dstOffset">Index in <paramref name="dst"/> where read data is written.</param>
		/// <param name="count">Number of items to read from response.</param>
		/// <returns>Number of items (not bytes) read.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="dst"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="dstOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="dst"/> has length minus <paramref name="dstOffset"/> is less than <paramref name="count"/>.</exception>
		public int Read(int[] dst, int dstOffset, int count)
		{
			if (dst == null) throw new ArgumentNullException("dst");
			if (dstOffset < 0) throw new ArgumentOutOfRangeException("dstOffset", "Value must be greater than or equal to zero.");
			if (count < 0) throw new ArgumentOutOfRangeException("count", "Value must be greater than or equal to zero.");
			if (dst.Length - dstOffset < count) throw new ArgumentException("Destination array length minus destination offset must be greater than or equal to count.");

			// Clamps to the whole 4-byte items left. Example: with 10 bytes remaining, count 5
			// reads 2 items and leaves 2 bytes unread. The return value counts items, not bytes.
			count = Math.Min(count, ((responseLength-readPointer) / 4));

			for (int remaining = count; remaining > 0; --remaining)
				dst[dstOffset++] = reader.ReadInt32();

			readPointer += count*4;

			return count;
		}

		/// <summary>
		/// Reads a block of 32-bit unsigned integers from the response, and writes data into a given array 
		/// starting at a given position.
		/// </summary>
		/// <param name="dst"><see cref="System.UInt32"/> array containing destination data.</param>
		/// <param name="dstOffset">Index in <paramref name="dst"/> where read data is written.</param>
		/// <param name="count">Number of items to read from response.</param>
		/// <returns>Number of items (not bytes) read.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="dst"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="dstOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="dst"/> has length minus <paramref name="dstOffset"/> is less than <paramref name="count"/>.</exception>
		public int Read(uint[] dst, int dstOffset, int count)
		{
			if (dst == null) throw new ArgumentNullException("dst");
			if (dstOffset < 0) throw new ArgumentOutOfRangeException("dstOffset", "Value must be greater than or equal to zero.");
			if (count < 0) throw new ArgumentOutOfRangeException("count", "Value must be greater than or equal to zero.");
			if (dst.Length - dstOffset < count) throw new ArgumentException("Destination array length minus destination offset must be greater than or equal to count.");

			count = Math.Min(count, ((responseLength-readPointer) / 4));

			for (int remaining = count; remaining > 0; --remaining)
				dst[dstOffset++] = reader.ReadUInt32();

			readPointer += count*4;

			return count;
		}

		/// <summary>
		/// Reads a block of single-precision floating-point numbers from the response, and writes data into 
		/// a given array starting at a given position.
		/// </summary>
		/// <param name="dst"><see cref="System.Single"/> array containing destination data.</param>
		/// <param name="dstOffset">Index in <paramref name="dst"/> where read data is written.</param>
		/// <param name="count">Number of items to read from response.</param>
		/// <returns>Number of items (not bytes) read.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="dst"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="dstOffset"/> or <paramref name="count"/> is negative.</exception>
		/// <exception cref="ArgumentException"><paramref name="dst"/> has length minus <paramref name="dstOffset"/> is less than <paramref name="count"/>.</exception>
		public int Read(float[] dst, int dstOffset, int count)
		{
			if (dst == null) throw new ArgumentNullException("dst");
			if (dstOffset < 0) throw new ArgumentOutOfRangeException("dstOffset", "Value must be greater than or equal to zero.");
			if (count < 0) throw new ArgumentOutOfRangeException("count", "Value must be greater than or equal to zero.");
			if (dst.Length - dstOffset < count) throw new ArgumentException("Destination array length minus destination offset must be greater than or equal to count.");

			count = Math.Min(count, ((responseLength-readPointer) / 4));

			for (int remaining = count; remaining > 0; --remaining)
				dst[dstOffset++] = reader.ReadSingle();

			readPointer += count*4;

			return count;
		}
	}
}
