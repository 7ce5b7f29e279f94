using System;
using System.IO.Ports;
using System.Threading;

namespace MelnoDex
{
	/// <summary>
	/// Represents a direct connection to the device via the computer's serial port.
	/// </summary>
	public class SerialPortInterface : CommunicationInterface
	{
		SerialPort port = new SerialPort();
		SerialError lastError;
		bool errorReceived = false;

		/// <summary>
		/// Initializes a new instance of the SerialPortInterface class.
		/// </summary>
		/// <param name="PortName">Specify a valid COM port (e.g. &quot;COM1&quot;).</param>
		public SerialPortInterface(string PortName)
		{
			port.PortName = PortName;
			port.BaudRate = 9600;
			port.ReadBufferSize = 8192;
			port.WriteBufferSize = 8192;
			port.ErrorReceived += new SerialErrorReceivedEventHandler(port_ErrorReceived);
		}

		private void port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			errorReceived = true;
			lastError = e.EventType;
		}

		/// <summary>
		/// Gets or sets the Baudrate of the device connection.
		/// </summary>
		public int BaudRate
		{
			get { return port.BaudRate; }
			set { port.BaudRate = value; }
		}

		/// <summary>
		/// Initializes the connection to the device.
		/// </summary>
		public override void Open()
		{
			port.Parity = Parity.None;
			port.DataBits = 8;
			port.StopBits = StopBits.One;
			port.Handshake = Handshake.None;
			port.NewLine = "\r\n";
			port.Open();
			// avoid closing the port when the stream object is destroyed
			GC.SuppressFinalize(port.BaseStream);
			Thread.Sleep(50);
			// This reapplies the stored timeout to the newly opened port's read and write
			// timeouts.
			Timeout = timeout;
		}

		/// <summary>
		/// Closes the connection to the device.
		/// </summary>
		public override void Close()
		{
			try
			{
				GC.ReRegisterForFinalize(port.BaseStream);
				port.Close();
			}
			catch { }
		}

		/// <summary>
		/// Returns whether the connection to the device is currently open.
		/// </summary>
		public override bool IsOpen
		{
			get
			{
				return port.IsOpen;
			}
		}

		public override int Read(byte[] buffer, int maxLength)
		{
			int startTime = Environment.TickCount;
			int totalCount = 0;
			while (true)
			{
				totalCount += port.Read(buffer, totalCount, maxLength - totalCount);
				// The error flag is set from the SerialPort error event. It is checked after each
				// read and cleared, the buffers are purged, and known errors are thrown as
				// communication exceptions.
				if (errorReceived)
				{
					errorReceived = false;
					Purge();
					switch (lastError)
					{
						case SerialError.RXParity: throw new DeviceCommunicationException("Serial port parity error");
						case SerialError.Frame: throw new DeviceCommunicationException("Serial port framing error");
						case SerialError.Overrun: throw new DeviceCommunicationException("Serial port hardware buffer overrun");
						case SerialError.RXOver: throw new DeviceCommunicationException("Serial port software buffer overrun");
						case SerialError.TXFull: throw new DeviceCommunicationException("Serial port output buffer full");
					}
				}
				if (totalCount >= maxLength) { return maxLength; }
				// The loop gives up once the total time since the call exceeds timeout
				// milliseconds. TickCount subtraction stays correct across wraparound.
				if ((Environment.TickCount - startTime) >= timeout) { throw new TimeoutException("Serial port read timeout"); }
				Thread.Sleep(1);
			}
		}

		public override void Write(byte[] buffer, int length)
		{
			port.Write(buffer, 0, length);
		}

		public override void Purge()
		{
			port.DiscardInBuffer();
			port.DiscardOutBuffer();
		}

		/// <summary>
		/// Gets or sets the timeout for read operations in milliseconds (minimum 1).
		/// </summary>
		public override int Timeout
		{
			get { return timeout; }
			set
			{
				timeout = value;
				port.ReadTimeout = timeout;
				port.WriteTimeout = timeout;
			}
		}

		public override int BytesToRead
		{
			get { return port.BytesToRead; }
		}

		public override int ReadByte()
		{
			return port.ReadByte();
		}

		public override string ReadLine()
		{
			return port.ReadLine();
		}

		public override void Write(string text)
		{
			port.Write(text);
		}

		public override void WriteLine(string text)
		{
			port.WriteLine(text);
		}
	}
}
