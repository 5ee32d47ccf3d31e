using System;

namespace Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid
{
	/// <summary>
	/// Base of the Rapid application clients: numbers the requests, sends them through the connection and
	/// hands back the response that carries the request's sequence number. Offers the requests every
	/// test client answers: its name and version, and poke/peek of its memory.
	/// </summary>
	public class Client
	{
		private IRapidConnection connection;
		private int seqNo = 0;
		private int timeoutMs = 1000;

		/// <summary>
		/// Constructs a client talking through the given connection.
		/// </summary>
		/// <param name="connection">Connection to the instrument's application messenger.</param>
		public Client(IRapidConnection connection)
		{
			this.connection = connection;
			if (!connection.IsOpen()) connection.Open();
		}

		/// <summary>
		/// Maximum length of a request in bytes.
		/// </summary>
		protected int maxMsgLength
		{
			get { return connection.RecordSize; }
		}

		/// <summary>
		/// Time to wait for a response, in milliseconds.
		/// </summary>
		public int TimeoutMs
		{
			get { return timeoutMs; }
			set { timeoutMs = value; }
		}

		/// <summary>
		/// Allocates the sequence number of the next request.
		/// </summary>
		protected int incSeqNo()
		{
			return ++seqNo;
		}

		/// <summary>
		/// Sends the request and receives its response. The response's reader stands after its header
		/// (application ID and sequence number), at the first returned value.
		/// </summary>
		/// <exception cref="Exception">No response, or a response to another request.</exception>
		protected void Transaction(Request request, int seqNo, int timeoutMs, out Response response)
		{
			connection.Send(request.Data, request.Length, timeoutMs);
			byte[] data;
			int length = connection.Receive(out data, maxMsgLength, timeoutMs);
			if (length < 8)
				throw new Exception("No response to Rapid request " + seqNo + ".");
			response = new Response(data, length);
			response.readint();		// application ID
			int responseSeqNo = response.readint();
			if (responseSeqNo != seqNo)
				throw new Exception("Rapid response carries sequence number " + responseSeqNo + ", expected " + seqNo + ".");
		}

		/// <summary>
		/// Name of the test client application.
		/// </summary>
		public string GetAppName()
		{
			int seqNo = incSeqNo();
			Request r = new Request(1, seqNo, maxMsgLength);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
			return resp.readstring();
		}

		/// <summary>
		/// Version of the test client application.
		/// </summary>
		public string GetAppVersion()
		{
			int seqNo = incSeqNo();
			Request r = new Request(2, seqNo, maxMsgLength);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
			return resp.readstring();
		}

		/// <summary>
		/// Writes a word of the test client's memory.
		/// </summary>
		public void Poke(uint addr, uint data)
		{
			int seqNo = incSeqNo();
			Request r = new Request(3, seqNo, maxMsgLength);
			r.write(addr);
			r.write(data);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
		}

		/// <summary>
		/// Reads a word of the test client's memory.
		/// </summary>
		public uint Peek(uint addr)
		{
			int seqNo = incSeqNo();
			Request r = new Request(4, seqNo, maxMsgLength);
			r.write(addr);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
			return resp.readuint();
		}
	}
}
