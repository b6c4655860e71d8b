using System;

using System.Runtime.InteropServices;

namespace GLightRunner.Sensors
{
	/// <summary>
	/// The phone's ambient light sensor, read through HTCSensorSDK.dll.
	/// </summary>
	public class HTCLightSensor : IDisposable
	{
		[System.Runtime.InteropServices.DllImport("HTCSensorSDK.dll")]
		private static extern IntPtr HTCSensorOpen(int sensorType);
		[System.Runtime.InteropServices.DllImport("HTCSensorSDK.dll")]
		private static extern int HTCSensorGetDataOutput(IntPtr hSensor, ref LightSensorData pData);
		[System.Runtime.InteropServices.DllImport("HTCSensorSDK.dll")]
		private static extern int HTCSensorClose(IntPtr hSensor);

		private const int SENSOR_LIGHT = 2;

		/// <summary>
		/// The sensor output: an int that is always 3, followed by a byte of raw luminance.
		/// </summary>
		private struct LightSensorData
		{
			public int Reserved;
			public byte Luminance;
		}

		private IntPtr SensorHandle = IntPtr.Zero;

		public HTCLightSensor()
		{
			SensorHandle = HTCSensorOpen(SENSOR_LIGHT);
		}

		/// <summary>
		/// The raw luminance scaled to lumens, the unit of the Between table: a raw reading of 208
		/// is about 755 lumens.
		/// </summary>
		public double GetLumens()
		{
			LightSensorData Data = new LightSensorData();
			HTCSensorGetDataOutput(SensorHandle, ref Data);
			return Data.Luminance * 3.63;
		}

		public void Dispose()
		{
			HTCSensorClose(SensorHandle);
		}
	}
}
