namespace MelnoDex
{
    /// <summary>
    /// Defines the functions to access different types of communication interfaces.
    /// </summary>
	public abstract class CommunicationInterface
    {
		#region Abstract methods - have to be implemented by derived classes
		/// <summary>
		/// Opens the communication connection to the device.
		/// </summary>
		public abstract void Open();

		/// <summary>
		/// Closes the communication connection to the device.
		/// </summary>
		public abstract void Close();

		/// <summary>
		/// Gets a value that determines if the communication port is open.
		/// </summary>
		public virtual bool IsOpen => isOpen;


		/// <summary>
		/// Reads bytes from the communication interface.
		/// </summary>
		/// <param name="buffer">The buffer to which the read bytes will be stored.</param>
		/// <param name="maxLength">Defines how many bytes to read.</param>
		/// <returns>If the connection is not open, or the timeout expires before reading maxLength bytes, returns -1. Else returns the number of bytes read.</returns>
		public abstract int Read(byte[] buffer, int maxLength);

        /// <summary>
        /// Reads bytes from the communication interface.
        /// </summary>
        /// <param name="buffer">The buffer to which the read bytes will be stored.</param>
        /// <returns>If the connection is not open, or the timeout expires before reading maxLength bytes, returns -1. Else returns the number of bytes read.</returns>
        public virtual int Read(byte[] buffer) {
			// Passes the full buffer length, so the call asks for as many bytes as the buffer
			// holds. A null buffer throws here before the abstract Read runs.
			return Read(buffer, buffer.Length);
		}

        /// <summary>
        /// Writes bytes to the communication interface.
        /// </summary>
        /// <param name="buffer">The buffer that contains the bytes to write.</param>
        /// <param name="length">Defines how many bytes to write.</param>
        public abstract void Write(byte[] buffer, int length);

		/// <summary>
		/// Writes bytes to the communication interface.
		/// </summary>
		/// <param name="buffer">The buffer that contains the bytes to write.</param>
		public virtual void Write(byte[] buffer) {
			// Sends the whole buffer. A null buffer throws here before the abstract Write runs.
			Write(buffer, buffer.Length);
		}

		/// <summary>
		/// Gets or sets the device address - only used for some communication types (e.g. I2C).
		/// </summary>
		public virtual uint DeviceAddress
		{
			get { return deviceAddress; }
			set { deviceAddress = value; }
		}

        /// <summary>
        /// Gets or sets the communication timeout (read and write), in milliseconds.
        /// </summary>
        public virtual int Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}

        /// <summary>
        /// Gets the number of bytes available in the read buffer. This might not always be supported by derived classes.
        /// </summary>
        public virtual int BytesToRead => -1;

        /// <summary>
        /// Synchronously reads one byte from the device.
        /// </summary>
        /// <exception cref="MelnoDex.DeviceCommunicationException">No byte could be read.</exception>
        public virtual int ReadByte() {
			byte[] buffer = new byte[1];
			if (Read(buffer, 1) != 1)
				throw new DeviceCommunicationException("Failed to read from device.");
			return buffer[0];
		}

        /// <summary>
        /// Synchronously reads one line of data (all data until the next CR/LF character) from the device
        /// </summary>
        /// <exception cref="MelnoDex.DeviceCommunicationException">The line could not be read to its end.</exception>
        public virtual string ReadLine() {
			byte[] buffer = new byte[1];
			// 256 is only a starting capacity. The builder grows for longer lines.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
			while(true) {
				if (Read(buffer, 1) != 1)
					throw new DeviceCommunicationException("Failed to read from device.");
				// Only LF ends a line. A CR directly before it is dropped, so "abc\r\n" and
				// "abc\n" both return "abc". A CR anywhere else stays in the text.
				if(buffer[0] == '\n') {
					if(sb.Length > 0 && sb[sb.Length - 1] == '\r') {
						sb.Length--;
					}
					return sb.ToString();
				}
				// Each byte becomes one char by its numeric value, so bytes above 127 map to
				// U+0080..U+00FF and are not decoded.
				sb.Append((char)buffer[0]);
			}
		}

        /// <summary>
        /// Synchronously writes one byte to the device.
        /// </summary>
        public virtual void Write(byte value) {
			Write(new byte[] { value }, 1);
		}

		/// <summary>
		/// Writes a string to the device. The string contains normal ASCII characters.
		/// </summary>
		public virtual void Write(string text) {
			// ASCII encoding replaces characters it cannot represent with '?', so non-ASCII text
			// does not reach the device unchanged.
			byte[] data = System.Text.Encoding.ASCII.GetBytes(text);
			Write(data, data.Length);
		}

        /// <summary>
        /// Writes a string to the device, then adds a carriage return and a line feed character (\r\n) to the data stream, precisely in this order. The string contains normal ASCII characters.
        /// </summary>
		public virtual void WriteLine(string text) {
			// CR and LF are appended before encoding, so text and terminator go out in a single
			// Write call.
			Write(text + "\r\n");
		}
    protected bool isOpen;
    protected uint deviceAddress;
    /// <summary>
    /// Read and write use 1000 ms until a derived class or caller sets Timeout.
    /// </summary>
    protected int timeout = 1000;

        /// <summary>
        /// Purges all read and write buffers.
        /// </summary>
        public abstract void Purge();
		#endregion
	}
}
