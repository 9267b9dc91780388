namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// Bus Parameters class encapsulates class of Foundation Fieldbus Bus Parameters elements including SlotTime class,
	/// FirstUnpolledNode, NumberOfUnpolledNodes, MaximumResponseDelay, PerOctetDelay, PreambleExtension, 
	/// PostTransmissionGapExtension, and MinimumInterPDUDelay class as defined in the Foundation Fieldbus Specification.
	/// </summary>
	/// <remarks>
	/// Bus Parameters can be read by calling Segment method GetBusParameters, or downloaded to a Segment by calling
	/// Segment method DownloadBusParameters.
	/// When reading or assigning Slot Time of all elements in the Bus Parameters, You have to set values in Slot Time and
	/// Min Inter PDU Delay, Max Response Delay, PerDlpduPhlOverhead in pairs in this version.
	/// </remarks>
	public class BusParameters
	{
		/// <summary>
		/// The setters below store any int without a range check; the values are sent or compared
		/// exactly as given.
		/// </summary>
		private int slot_time;
		private int first_unpolled_node;
		private int num_unpolled_nodes;
		private int max_response_delay;
		private int per_DLPDU_PHL_overhead;
		private int min_inter_PDU_delay;
        private string errorDesc;

		/// <summary>
		/// Slot time describes time interval (ticks) between two PhL symbols posted to the wire.
		/// </summary>
		/// <value>Slot time in ticks (10^-8sec).</value>
        public int SlotTime
		{
			get { return slot_time;}
			set { slot_time = value;}
		}

		/// <summary>
		/// First unpolled node provides the node address to be used by a link master to
		/// resume polling at the completion of a time (SlotTime) sequence.
		/// </summary>
		/// <value>First unpolled node of this Segment.</value>
		public int FirstUnpolledNode
		{
			get { return first_unpolled_node;}
			set { first_unpolled_node = value;}
		}

		/// <summary>
		/// Number of unpolled nodes is the number of node addresses that a link master is to
		/// quiesece before polling this node.
		/// </summary>
		/// <value>Number of unpolled nodes of this Segment.</value>
		public int NumberUnpolledNodes
		{
			get { return num_unpolled_nodes;}
			set { num_unpolled_nodes = value;}
		}

		/// <summary>
		/// Max response delay provides the upper bound for the time interval,
		/// between the send completion (posting last PhL symbol) of a polling message and receive (detecting first PhL symbol
		/// of the message's response, of the expected response,if any is to occur. (Slot)
		/// </summary>
		/// <value>Max response delay of this Segment.</value>
		public int MaxResponseDelay
		{
			get { return max_response_delay;}
			set { max_response_delay = value;}
		}

		/// <summary>
		/// Per Dlpdu Phl Overhead is the count (ticks) of octets required to transmit the
		/// preamble extension, PhL LPDU delimiters (PhSD and PhED) and frame check sequence for a DLPDU.
		/// (Slot).
		/// </summary>
		/// <value>Per Dlpdu Phl Overhead of this Segment.</value>
		public int PerDlpduPhlOverhead
		{
			get { return per_DLPDU_PHL_overhead;}
			set { per_DLPDU_PHL_overhead = value;}
		}

		/// <summary>
		/// Min Inter PDU delay provides the minimum time interval between
		/// receive completion of a PDU (detecting last PhL symbol of a DLPDU) and the beginning of a PhL symbol of a PDU.
		/// (Slot)
		/// </summary>
		/// <value>Min Inter Pdu Delay of this Segment.</value>
		public int MinInterPduDelay
		{
			get { return min_inter_PDU_delay;}
			set { min_inter_PDU_delay = value;}
		}

        /// <summary>
        /// Error string that describes the last set error.
        /// </summary>
        public string ErrorDescription
        {
            get { return errorDesc; }
            internal set { errorDesc = value; }
        }

        /// <summary>
        /// Compares BusParameters for the equality.
        /// </summary>
        /// <param name="obj">An object.</param>
        /// <returns>True or false.</returns>
        public override bool Equals(object obj)
        {
            BusParameters bp = obj as BusParameters;
            // All six timing values must match. ErrorDescription is left out, so two objects that
            // differ only in their last error still compare equal. A null or non-BusParameters
            // argument returns false.
            if ((bp != null) && (this.SlotTime == bp.SlotTime) &&
                (this.PerDlpduPhlOverhead == bp.PerDlpduPhlOverhead) &&
                (this.MaxResponseDelay == bp.MaxResponseDelay) &&
                (this.FirstUnpolledNode == bp.FirstUnpolledNode) &&
                (this.NumberUnpolledNodes == bp.NumberUnpolledNodes) &&
                (this.MinInterPduDelay == bp.MinInterPduDelay))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Return hash code based on this property, slot_time and max_response_delay.
        /// </summary>
        /// <returns>Hash code.</returns>
        public override int GetHashCode()
        {
            // The product wraps silently on overflow, because C# integer arithmetic is unchecked
            // by default; for example, SlotTime 3 and MaxResponseDelay 5 hash to 15. Both fields
            // are also compared in Equals, so equal objects always get equal hashes. Changing
            // either one while the object sits in a hashed collection changes its hash.
            return slot_time * max_response_delay;
        }
	}
}
