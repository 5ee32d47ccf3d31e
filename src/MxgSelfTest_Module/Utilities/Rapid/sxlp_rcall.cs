namespace Agilent.CalTest.Modules.MxgSelfTest.Utilities.Rapid
{
	/// <summary>
	/// Each call sends a request code and a new sequence number, then arguments in the order the
	/// far side reads them; replies are read in a fixed order.
	/// </summary>
	public class sxlp : Client
	{
		public sxlp(IRapidConnection connection) :
			base(connection)
		{
		}

		public void SetFlag(int flagNo, int val)
		{
			// allocate a sequence number
			int seqNo = incSeqNo();

			// compose and send the request
			Request r = new Request(100, seqNo, maxMsgLength);

			r.write(flagNo);
			r.write(val);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
		}

		public int ReadIrqState(int irqNo)
		{
			// allocate a sequence number
			int seqNo = incSeqNo();

			// compose and send the request
			Request r = new Request(101, seqNo, maxMsgLength);

			r.write(irqNo);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
			int rval = resp.readint();

			return rval;

		}

		public int SendLpData(int lpChannel, uint[] dataWords, int nWords, ref int status)
		{
			// allocate a sequence number
			int seqNo = incSeqNo();

			// compose and send the request
			Request r = new Request(102, seqNo, maxMsgLength);

			r.write(lpChannel);
			int len = dataWords.Length;
			r.write(len);
			// The whole array goes out after its length; nWords is sent separately and does not
			// limit it.
			for (int i = 0; i < len; i++) r.write(dataWords[i]);
			r.write(nWords);
			r.write(status);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
			int rval = resp.readint();
			status = resp.readint();
			return rval;
		}

		public int ReadLpData(int lpChannel, ref uint[] dataWords, int nWords, ref int status)
		{
			// allocate a sequence number
			int seqNo = incSeqNo();

			// compose and send the request
			Request r = new Request(103, seqNo, maxMsgLength);

			r.write(lpChannel);
			int len = dataWords.Length;
			r.write(len);
			for (int i = 0; i < len; i++) r.write(dataWords[i]);
			r.write(nWords);
			r.write(status);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
			int rval = resp.readint();
			len = resp.readint();
			// The reply gives its own word count, then status; dataWords must hold that many or
			// this throws.
			for (int i = 0; i < len; i++) dataWords[i] = resp.readuint();
			status = resp.readint();
			return rval;
		}

		public void ResetLinkPortReceiver(int lpChannel)
		{
			// allocate a sequence number
			int seqNo = incSeqNo();

			// compose and send the request
			Request r = new Request(104, seqNo, maxMsgLength);

			r.write(lpChannel);
			Response resp = null;
			Transaction(r, seqNo, TimeoutMs, out resp);
		}
	}
}
