/*
 * Tests the shared behaviour of the abstract device classes. Each nested class is a minimal
 * concrete subclass that fills only the protected fields, or overrides only the abstract members,
 * that its test needs. Every result checked therefore comes from base-class code. The tests cover
 * reading lines and bytes from a connection that runs out of data, device naming and identity,
 * light-source linearity correction with its inverse and file storage, per-grating monochromator
 * ranges, frequency-generator waveforms and duty cycle, and PositionOrientation equality.
 */
using System;
using System.IO;
using MelnoDex;
using Xunit;

namespace MelnoDex.Tests
{
	/// <summary>
	/// The abstract device classes through the smallest subclasses a caller would write.
	/// </summary>
	public class DeviceClassTests
	{
		class TestDevice : Device
		{
			/// <summary>
			/// Sets only the three identity fields that DetailedDeviceName and IsSameDeviceAs read;
			/// Open and Close just toggle isOpen.
			/// </summary>
			public TestDevice(string model, string serial, string port) { modelName = model; serialNo = serial; portName = port; }
			public override void Open() { isOpen = true; }
			public override void Close() { isOpen = false; }
		}

		class TestLightSource : LinearizedLightSource
		{
			/// <summary>
			/// Every test passes 10 as maxUncorrectedPower, above each power converted; null
			/// coefficients are allowed. Corrected and Uncorrected expose the protected conversions
			/// to the tests.
			/// </summary>
			public TestLightSource(float[] coefficients, float maxUncorrected) { linearityCoefficients = coefficients; maxUncorrectedPower = maxUncorrected; }
			public float Corrected(float power) => GetCorrectedPower(power);
			public float Uncorrected(float power) => GetUncorrectedPower(power);
			public override bool Enabled { get; set; }
			public override LightSourceType Type => LightSourceType.LED;
			public override LightSourceStatusFlags Status => 0;
			public override float OutputPower { get; set; }
			public override ModulationModes ModulationMode { get; set; }
			public override void Open() { }
			public override void Close() { }
		}

		class TestMonochromator : Monochromator
		{
			public TestMonochromator()
			{
				numGratings = 1;
				// Index 0 of each per-grating array is padding because gratings are numbered from
				// 1, so grating 1 reads 200 to 900 and "1200 l/mm".
				minWavelength = new float[] { 0, 200 };
				maxWavelength = new float[] { 0, 900 };
				gratingName = new string[] { "", "1200 l/mm" };
			}
			public override double Wavelength { get; set; }
			public override int Grating { get; set; }
			public override bool WavelengthReached => true;
			public override void Open() { }
			public override void Close() { }
		}

		class TestFrequencyGenerator : FrequencyGenerator
		{
			/// <summary>
			/// waveformAvailable is indexed by the Waveforms value; only Triangle is marked, and
			/// the rest keep the default false, so Sine reports unavailable.
			/// </summary>
			public TestFrequencyGenerator() { waveformAvailable[(int)Waveforms.Triangle] = true; }
			public override float Frequency { get; set; }
			public override float Voltage { get; set; }
			public override float OffsetVoltage { get; set; }
			public override Waveforms Waveform { get; set; }
			public override bool Enabled { get; set; }
			public override void Open() { }
			public override void Close() { }
		}

		/// <summary>
		/// A connection that holds the given bytes; once they are used up, Read fails with -1 as its contract says.
		/// </summary>
		class ShortConnection : CommunicationInterface
		{
			readonly byte[] data;
			/// <summary>
			/// position counts the bytes already handed out; failedReads counts the reads that
			/// returned -1.
			/// </summary>
			int position, failedReads;
			public ShortConnection(string text) { data = System.Text.Encoding.ASCII.GetBytes(text); }
			public override int Read(byte[] buffer, int maxLength)
			{
				// A read succeeds only when all maxLength bytes remain. With 1 byte left, a
				// request for 2 returns -1 and leaves position unchanged.
				if (position + maxLength <= data.Length)
				{
					Array.Copy(data, position, buffer, 0, maxLength);
					position += maxLength;
					return maxLength;
				}
				// A caller that ignores the failure would go on reading for ever
				if (++failedReads > 100) throw new TimeoutException("Read again after a failed read.");
				return -1;
			}
			public override void Write(byte[] buffer, int length) { }
			public override void Open() { isOpen = true; }
			public override void Close() { isOpen = false; }
			public override void Purge() { }
		}

		[Fact]
		public void CommunicationInterfaceLinesAndBytesStopAtAFailedRead()
		{
			// Once the data is used up, ReadLine and ReadByte are both expected to turn the -1
			// from Read into a DeviceCommunicationException.
			ShortConnection connection = new ShortConnection("abc\r\nd\re");
			Assert.Equal("abc", connection.ReadLine());
			Assert.Equal('d', connection.ReadByte());
			Assert.Throws<DeviceCommunicationException>(() => connection.ReadLine());
			Assert.Throws<DeviceCommunicationException>(() => connection.ReadByte());
		}

		[Fact]
		public void DeviceIdentity()
		{
			// An empty or null serial number drops the "(s/n: …)" part, and a null port drops the
			// "on port …" part.
			Assert.Equal("X1 (s/n: 123) on port COM3", new TestDevice("X1", "123", "COM3").DetailedDeviceName);
			Assert.Equal("X1", new TestDevice("X1", "", null).DetailedDeviceName);
			Assert.Equal("X1 on port COM3", new TestDevice("X1", null, "COM3").DetailedDeviceName);
			// The same model and serial count as the same device; serial 1 against 2 does not; a
			// null argument is expected to throw NullReferenceException.
			Assert.True(new TestDevice("X1", "1", "").IsSameDeviceAs(new TestDevice("X1", "1", "")));
			Assert.False(new TestDevice("X1", "1", "").IsSameDeviceAs(new TestDevice("X1", "2", "")));
			Assert.Throws<NullReferenceException>(() => new TestDevice("X1", "1", "").IsSameDeviceAs(null));
			// The static SearchDevices on the base class is expected to throw
			// NotSupportedException.
			Assert.Throws<NotSupportedException>(() => Device.SearchDevices());
		}

		/// <summary>
		/// The two- to four-coefficient rows expect the polynomial value. For example, {0.5, 2} at
		/// 3 gives 0.5 + 2·3 = 6.5, and {1, 1, 0, 0.01} at 2 gives 1 + 2 + 0.01·8 = 3.08. The one-
		/// and six-coefficient rows expect 3.5 and 20.
		/// </summary>
		[Theory]
		[InlineData(new float[] { 0.5f }, 3f, 3.5f)]
		[InlineData(new float[] { 0.5f, 2f }, 3f, 6.5f)]
		[InlineData(new float[] { 0f, 1f, 0.1f }, 3f, 3.9f)]
		[InlineData(new float[] { 1f, 1f, 0f, 0.01f }, 2f, 3.08f)]
		[InlineData(new float[] { 0f, 10f, 20f, 30f, 40f, 50f }, 2f, 20f)]
		public void LinearityCorrectionAndItsInverse(float[] coefficients, float uncorrected, float corrected)
		{
			TestLightSource source = new TestLightSource(coefficients, 10f);
			// Both checks round to 3 decimal places, so the inverse must return the corrected
			// value to the uncorrected one within that precision.
			Assert.Equal(corrected, source.Corrected(uncorrected), 3);
			Assert.Equal(uncorrected, source.Uncorrected(corrected), 3);
		}

		[Fact]
		public void LinearityCorrectionOffCubicLimitsAndFile()
		{
			TestLightSource source = new TestLightSource(new float[] { 0.5f, 2f }, 10f);
			// With UseLinearityCorrection off, or with null coefficients, each direction returns
			// the power unchanged.
			source.UseLinearityCorrection = false;
			Assert.Equal(3f, source.Corrected(3f));
			Assert.Equal(3f, new TestLightSource(null, 10f).Uncorrected(3f));
			// {1, 1, 1, 0} is expected to make the inverse throw ArgumentException at 5. {1, 1, 0,
			// 0.01} maps 0 to exactly 1, so the inverse of 1 is 0.
			Assert.Throws<ArgumentException>(() => new TestLightSource(new float[] { 1f, 1f, 1f, 0f }, 10f).Uncorrected(5f));
			Assert.Equal(0f, new TestLightSource(new float[] { 1f, 1f, 0f, 0.01f }, 10f).Uncorrected(1f));

			// The GUID in the name keeps parallel or repeated runs from sharing a file; the
			// finally block deletes the file even when an assertion fails.
			string file = Path.Combine(Path.GetTempPath(), "melnodex-linearity-" + Guid.NewGuid().ToString("N") + ".dat");
			try
			{
				// Saving and loading must round-trip all three coefficients exactly, the negative
				// one included.
				new TestLightSource(new float[] { 0.25f, 1.5f, -0.125f }, 10f).SaveUserCalibrationToFile(file);
				TestLightSource loaded = new TestLightSource(null, 10f);
				loaded.LoadUserCalibrationFromFile(file);
				Assert.Equal(new float[] { 0.25f, 1.5f, -0.125f }, loaded.LinearityCoefficients);

				// Loading a file whose first line is V9.9 raises no exception but leaves the
				// coefficients null; Corrected then passes 7 through unchanged.
				File.WriteAllText(file, "V9.9\n1\n2");
				loaded.LoadUserCalibrationFromFile(file);
				Assert.Null(loaded.LinearityCoefficients);
				Assert.Equal(7f, loaded.Corrected(7f));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void MonochromatorRangesPerGrating()
		{
			TestMonochromator mono = new TestMonochromator();
			Assert.Equal(200f, mono.MinWavelength(1));
			Assert.Equal(900f, mono.MaxWavelength(1));
			Assert.Equal("1200 l/mm", mono.GratingName(1));
			// Grating numbers outside the defined range, above or below it, are expected to throw
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => mono.MinWavelength(2));
			Assert.Throws<ArgumentException>(() => mono.GratingName(-1));
		}

		[Fact]
		public void FrequencyGeneratorWaveformsAndFixedDutyCycle()
		{
			TestFrequencyGenerator generator = new TestFrequencyGenerator();
			Assert.True(generator.WaveformAvailable(Waveforms.Triangle));
			Assert.False(generator.WaveformAvailable(Waveforms.Sine));
			// A duty cycle of 0.5 is accepted and read back, while 0.6 throws
			// NotImplementedException.
			generator.DutyCycle = 0.5f;
			Assert.Equal(0.5f, generator.DutyCycle);
			Assert.Throws<NotImplementedException>(() => generator.DutyCycle = 0.6f);
		}

		[Fact]
		public void PositionOrientationEquality()
		{
			// == and != must see a change in only the last component, or only the first, as a
			// different value.
			PositionOrientation a = new PositionOrientation(1, 2, 3, 4, 5, 6);
			Assert.True(a == new PositionOrientation(1, 2, 3, 4, 5, 6));
			Assert.False(a != new PositionOrientation(1, 2, 3, 4, 5, 6));
			Assert.True(a != new PositionOrientation(1, 2, 3, 4, 5, 7));
			Assert.False(a == new PositionOrientation(0, 2, 3, 4, 5, 6));
		}
	}
}
