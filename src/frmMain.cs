using System;

using System.Drawing;


using System.Windows.Forms;

using System.Runtime.InteropServices;

using Microsoft.Win32;

using System.Threading;



namespace GLightRunner
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class frmMain : System.Windows.Forms.Form
	{
		[System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
		private static extern int HTCUtilGetOnPowerBrightnessLevel(ref int pValue);
		[System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
		private static extern int HTCUtilGetOnBatteryBrightnessLevel(ref int pValue);
		[System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
		private static extern int HTCUtilSetOnPowerBrightnessLevel(ref int pValue);
		[System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
		private static extern int HTCUtilSetOnBatteryBrightnessLevel(ref int pValue);
		[System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
		private static extern int HTCUtilGetBacklightMinBrightness(ref int pValue);
		[System.Runtime.InteropServices.DllImport("HTCUtil.dll")]
		private static extern int HTCUtilGetBacklightMaxBrightness(ref int pValue);

		static IntPtr myHandle = IntPtr.Zero;
		public const int SW_HIDE = 0;
		const int SW_SHOWNORMAL=1;
		const int SW_SHOW=5;
		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

		/// <summary>
		/// The array index is the backlight level. Each entry is an inclusive "min,max" range of
		/// averaged sensor readings, and "-1,-1" marks an unused level.
		/// </summary>
		static string[] Between = new string[]{"-1,-1","0,1","2,20","21,40","41,80","81,120","121,200","201,300","301,400","401,600","601,1000"};
		static int UpdateInterval = 2000;
		static bool isEnabled = true;
		/// <summary>
		/// Entries pair by index with ExceptionLevels.
		/// </summary>
		static string[] ExceptionNames = new string[]{"TomTom Navigator"};
		static string[] ExceptionLevels = new string[]{"10"};
		static int MinBright = -1;
		static int MaxBright = -1;
		static bool IsIdle = false;
		static int PowerUpCount = 0;
		//-----------------------------------
		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern IntPtr SetPowerRequirement(string device,CEDevicePowerState ceDevicePowerState,uint deviceFlags,IntPtr systemState,ulong stateFlags);

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern int ReleasePowerRequirement(IntPtr handle);

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern void SystemIdleTimerReset();

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern bool PowerPolicyNotify(int dwMessage, bool dwData);

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern bool PowerPolicyNotify(int dwMessage, int dwData);

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern int SetSystemPowerState(string psState, int StateFlags, int Options);

		static IntPtr PowerHandle = IntPtr.Zero;
		// Held by the brightness pass and the option loading, which run on the UI thread and, after a
		// power-on notification, on the queue thread.
		static object PassLock = new object();
		#region Power Management

		public delegate void PowerChangeDelegate(PowerMode newMode);
		public event PowerChangeDelegate OnPowerChange;
      
		public const uint POWER_NAME = 0x00000001;                // API is POWER_ capable
		public const int PPN_REEVALUATESTATE = 1;
		public const int PPN_POWERCHANGE = 2;
		public const int PPN_UNATTENDEDMODE = 3;
		public const int PPN_SUSPENDKEYPRESSED = 4;
		public const int PPN_POWERBUTTONPRESSED = 4;
		public const int PPN_SUSPENDKEYRELEASED = 5;
		public const int PPN_APPBUTTONPRESSED = 6;

		public const int POWER_STATE_ON = 0x00010000;  // device on
		public const int POWER_STATE_IDLE = 0x00100000;  // device is on, but not in active use
		public const int POWER_STATE_OFF = 0x00020000;  // device off
		public const int POWER_STATE_SUSPEND = 0x00200000;  // device suspended
		public const int POWER_FORCE = 0x00001000;  // force the system to switch VM power state, even if
		// the device stayed in the same state.
		public const int POWER_STATE_RESET = 0x00800000;  // device is on but restarting (i.e. ignore when coming
		// back from resume)

		[DllImport("coredll.dll", SetLastError = true)]
		public static extern IntPtr RequestPowerNotifications(IntPtr hMsgQueue, uint flags);
      
		[DllImport("coredll.dll", SetLastError = true)]
		public static extern bool StopPowerNotifications(IntPtr hHandle);

		public struct MsgQOptions
		{
			public uint dwSize;
			public uint dwFlags;
			public uint dwMaxMessages;
			public uint cbMaxMessage;
			public bool bReadAccess;
		}

		private static IntPtr mMsgQueueHandle = IntPtr.Zero;
		private static IntPtr mPowerNotificationHandle = IntPtr.Zero;

		private static System.Threading.Thread MessageLoopThread = null;
		const uint PROCESS_ALL_ACCESS = 0x001F0FFF;

		#endregion

		#region Power Enums/Structs
		// CE Device Power State
		// The CEDEVICE_POWER_STATE enumeration
		public enum CEDevicePowerState : int
		{
			D0 = 0, // full on: full power, full functionality
			D1 = 1, // low quality: partial power, full functionality
			D2 = 2, // standby: partial power, partial functionality
			D3 = 3, // sleep: partial power, wakeup
			D4 = 4, // off: no power, no functionality
		}

		[System.Flags]
		public enum SnapshotFlags : uint
		{
			TH32CS_INHERIT = 0x80000000,
			TH32CS_SNAPALL = 0x0000001F,
			TH32CS_SNAPHEAPLIST = 0x00000001,
			TH32CS_SNAPMODULE = 0x00000008,
			TH32CS_SNAPMODULE32 = 0x00000010,
			TH32CS_SNAPPROCESS = 0x00000002,
			TH32CS_SNAPTHREAD = 0x00000004,
			TH32CS_SNAPNOHEAPS = 0x40000000
		}

		public enum ACLineStatus : byte{
			Offline = (byte)0x00,
			Online = (byte)0x01,
			Unknown = (byte)0xFF
		}

		public struct PowerStatus{
			public ACLineStatus ACLineStatus;
			public byte BatteryFlag; 
			public byte BatteryLifePercent;
			public byte Reserved1; // Reserved1; for future use
			public int BatteryLifeTime; // Individual battery life time
			public int BatteryFullLifeTime; // Individual battery full life time
			public byte Reserved2; // Reserved2; for future use
			public byte BackupBatteryFlag; // Backup battery flag;
			public byte BackupBatteryLifePercent; // Backup battery life percent; ranges from 0 to 100 percent.
			public byte Reserved3; // Reserved3; for future use
			public int BackupBatteryLifeTime; // Backup battery life time
			public int BackupBatteryFullLifeTime; // Backup battery full life time
			public int BatteryVoltage; // Battery Voltage
			public int BatteryCurrent; // Battery Current
			public int BatteryAverageCurrent; // Battery Current Average
			public int BatteryAverageInterval; //** Obsolete, no data returned
			public int BatterymAHourConsumed; //** Obsolete, no data returned
			public int BatteryTemperature; // Battery Temperature
			public int BackupBatteryVoltage; // Backup battery voltage
			public byte BatteryChemistry; //** Obsolete, no data returned
		}


		public enum PowerMode
		{
			Unknown=0,
			/// <summary>
			/// If the POWER_STATE_ON (0x00010000) state is present in the system power state passed in for a P/Invoke call to SetSystemPowerState, then this notification is sent and the system (CPU) is running. (This does not indicate the display backlight state.)
			/// </summary>
			PowerOn=1,
			/// <summary>
			/// If the POWER_STATE_OFF (0x00020000) state is present in the system power state passed in for a P/Invoke call to SetSystemPowerState, then this notification is sent and the system (CPU) is off.
			/// </summary>
			PowerOff=2,
			/// <summary>
			/// If the POWER_STATE_CRITICAL (0x00040000) state is present in the system power state passed in for a P/Invoke call to SetSystemPowerState, then this notification is sent and the system (CPU) is off.
			/// </summary>
			PowerCritical=3,
			/// <summary>
			/// If the POWER_STATE_BOOT (0x00080000) state is present in the system power state passed in for a P/Invoke call to SetSystemPowerState, then this notification is sent. This state is known as the Boot state and can be thought of as a combination of the VERY_LOW_POWER and the ON states. When in the Boot state, the CPU is running at a boot frequency and only the backlight is on (the rest of display is off).
			/// </summary>
			PowerBoot=4,
			/// <summary>
			/// If the POWER_STATE_IDLE (0x00100000) state is present in the system power state passed in for a P/Invoke call to SetSystemPowerState, then this notification is sent and the system (CPU) is running.(This does not indicate the display backlight state.)
			/// </summary>
			PowerIdle=5,
			/// <summary>
			/// If the POWER_STATE_SUSPEND (0x00200000) state is present in the system power state passed in for a P/Invoke call to SetSystemPowerState, then this notification is sent.
			/// </summary>
			PowerSuspend=6,
			/// <summary>
			/// Unknown when POWER_STATE_RESET is sent.
			/// </summary>
			PowerReset=7,
			PowerBacklightIdle=8,
			PowerBacklightIdleOff=9,
			PowerButtonOn=10,
		}

		#endregion Power Enums/Structs

		/// <summary>
		/// The directory of the calling assembly's CodeBase; the settings and marker files are
		/// looked up there.
		/// </summary>
		internal static string StartupPath { get { return System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetCallingAssembly().GetName().CodeBase).LocalPath); } }

		internal class Util
		{
			internal static uint GetUInt(byte[] aData, int Offset)
			{
				return BitConverter.ToUInt32(aData, Offset);
			}

			internal static void SetUInt(byte[] aData, int Offset, int Value)
			{
				byte[] Values = BitConverter.GetBytes(Value);
				Buffer.BlockCopy(Values, 0, aData, Offset, Values.Length);
			}

			/// <summary>
			/// Length counts bytes, not characters.
			/// </summary>
			internal static string GetString(byte[] aData, int Offset, int Length)
			{
				return System.Text.Encoding.Unicode.GetString(aData, Offset, Length);
			}

		}

		/// <summary>
		/// Byte layout of the toolhelp process entry, 564 bytes in all. The file name starts at
		/// offset 36 and takes 520 bytes, 260 UTF-16 characters, up to offset 556.
		/// </summary>
		public class PROCESSENTRY32
		{
			private const int SizeOffset = 0;
			private const int UsageOffset = 4;
			private const int ProcessIDOffset = 8;
			private const int DefaultHeapIDOffset = 12;
			private const int ModuleIDOffset = 16;
			private const int ThreadsOffset = 20;
			private const int ParentProcessIDOffset = 24;
			private const int PriClassBaseOffset = 28;
			private const int dwFlagsOffset = 32;
			private const int ExeFileOffset = 36;
			private const int MemoryBaseOffset = 556;
			private const int AccessKeyOffset = 560;
			private const int Size = 564;

			private const int MAX_PATH = 260;

			public uint dwSize;
			public uint cntUsage;
			public uint th32ProcessID;
			public uint th32DefaultHeapID;
			public uint th32ModuleID;
			public uint cntThreads;
			public uint th32ParentProcessID;
			public Int64 pcPriClassBase;
			public uint dwFlags;
			public string szExeFile;
			public uint th32MemoryBase;
			public uint th32AccessKey;

			public PROCESSENTRY32(){ }
			public PROCESSENTRY32(byte[] aData)
			{
				dwSize = Util.GetUInt(aData, SizeOffset);
				cntUsage = Util.GetUInt(aData, UsageOffset);
				th32ProcessID = Util.GetUInt(aData, ProcessIDOffset);
				th32DefaultHeapID = Util.GetUInt(aData, DefaultHeapIDOffset);
				th32ModuleID = Util.GetUInt(aData, ModuleIDOffset);
				cntThreads = Util.GetUInt(aData, ThreadsOffset);
				th32ParentProcessID = Util.GetUInt(aData, ParentProcessIDOffset);
				pcPriClassBase = Util.GetUInt(aData, PriClassBaseOffset);
				dwFlags = Util.GetUInt(aData, dwFlagsOffset);
				szExeFile = Util.GetString(aData, ExeFileOffset, MAX_PATH).TrimEnd(new char[1] { '\0' });
				th32MemoryBase = Util.GetUInt(aData, MemoryBaseOffset);
				th32AccessKey = Util.GetUInt(aData, AccessKeyOffset);
			}

			public byte[] ToByteArray()
			{
				byte[] aData = new byte[Size];
				Util.SetUInt(aData, SizeOffset, Size);
				return aData;
			}


			public string ExeFile { get { return szExeFile; } }
			public ulong ProcessID { get { return th32ProcessID; } }
			public uint BaseAddress { get { return th32MemoryBase; } }
			public ulong ThreadCount { get { return cntThreads; } }


		}
		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		private static extern bool ReadMsgQueue(IntPtr hMsgQ,
			byte[] lpBuffer,
			uint cbBufSize,
			ref uint lpNumRead,
			int dwTimeout,
			ref uint pdwFlags);


		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern IntPtr CreateMsgQueue(
			string name,
			ref MsgQOptions options
			);

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError=true)]
		public static extern bool CloseMsgQueue(IntPtr msgqueue);

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		public static extern uint WaitForSingleObject(IntPtr hHandle, int wait);

		private static bool loopUntil = false;
		private void ThreadMsgQueueLoop()
		{
			try
			{
				byte[] buffer = new byte[10000];
				uint DataSize = 0;
				uint Flags = 0;
				loopUntil = true;
				while (loopUntil == true)
				{
					// The 200 ms wait lets the loop notice loopUntil going false. ReadMsgQueue is
					// called with an infinite timeout only after the queue is signalled, so it
					// does not block.
					if (WaitForSingleObject(mMsgQueueHandle, 200) == 0)
					{
						if((ReadMsgQueue(mMsgQueueHandle,
							buffer,
							(uint)buffer.Length,
							ref DataSize,
							-1,
							ref Flags)))
						{
						
							// Offset 4 skips the message identifier of the power broadcast and
							// reads its flags field. A value of 0 is ignored, and values not
							// mapped below are only logged. Handlers run on this queue thread.
							uint pwr = ConvertByteArray(buffer, 4);
							PowerMode nwMode = PowerMode.Unknown;
							switch (pwr)
							{
								case POWER_STATE_ON:
									nwMode = PowerMode.PowerOn;
									break;
								case POWER_STATE_OFF:
									nwMode = PowerMode.PowerOff;
									break;
								case 0x00040000:
									nwMode = PowerMode.PowerCritical;
									break;
								case 0x00080000:
									nwMode = PowerMode.PowerBoot;
									break;
								case POWER_STATE_IDLE:
									nwMode = PowerMode.PowerIdle;
									break;
								case POWER_STATE_SUSPEND:
									nwMode = PowerMode.PowerSuspend;
									break;
								case POWER_STATE_RESET:
									nwMode = PowerMode.PowerReset;
									break;
								case 0x10010000:
									nwMode = PowerMode.PowerBacklightIdle;
									break;
								case 0x400000:
									nwMode = PowerMode.PowerBacklightIdleOff;
									break;
								case 0x12010000:
									nwMode = PowerMode.PowerButtonOn;
									break;
								case 0x0:
									break;
								default:
									nwMode = PowerMode.Unknown;
									break;
							}
							if (pwr != 0 && OnPowerChange != null)
							{
								if (nwMode == PowerMode.Unknown)
								{
									DebugWrite.WriteString("Unknown: " + pwr.ToString());
								}
								else
								{
									OnPowerChange(nwMode);
								}
							}


						}
					}
				}
			}
			catch (ThreadAbortException)
			{
			}

			return;

		}

		/// <summary>
		/// Reads four bytes as a little-endian unsigned value. For example, bytes 00 00 01 00 give
		/// 0x00010000.
		/// </summary>
		uint ConvertByteArray(byte[] array, int offset)
		{
			uint value = 0;
			value = (uint)(value + array[offset]);
			value = (uint)(value + (array[offset + 1] * 256));
			value = (uint)(value + (array[offset + 2] * 65536));
			value = (uint)(value + (array[offset + 3] * 16777216));
			return value;
		}

		
		public frmMain()
		{
			InitializeComponent();

			OnPowerChange += new PowerChangeDelegate(frmMain_OnPowerChange);

			// Open Power Notification		
			MsgQOptions msgOpts = new MsgQOptions();            
			msgOpts.dwFlags = 0;
			msgOpts.dwMaxMessages = 20;
			msgOpts.cbMaxMessage = 10000;          
			msgOpts.bReadAccess = true;
			msgOpts.dwSize = (uint)Marshal.SizeOf(msgOpts);
			// The queue is created before RequestPowerNotifications, which needs its handle. A
			// failure is only reported; startup continues.
			mMsgQueueHandle = CreateMsgQueue("SyvaRelGLight", ref msgOpts);
			int Err = Marshal.GetLastWin32Error();
			if (IntPtr.Zero.Equals(mMsgQueueHandle))
			{
				MessageBox.Show(String.Format("Could not create or open message queue {0}.  LastWin32Error={1}", "SyvaRelGLight",Err));
			}

			mPowerNotificationHandle = RequestPowerNotifications(mMsgQueueHandle, POWER_NAME);
			
			// The listener thread starts before the options load, so power changes arriving during
			// startup are not missed.
			MessageLoopThread = new System.Threading.Thread(new ThreadStart(ThreadMsgQueueLoop));
			MessageLoopThread.Start();

			lock (PassLock)
				LoadOptions();
			DebugWrite.WriteString("Start");
			myHandle = this.Handle;
		}

		private void frmMain_OnPowerChange(PowerMode newMode)
		{
			switch (newMode)
			{
				// Forgetting the current level makes the next pass re-read it from the device,
				// because it may have changed while the screen was off. The pass runs immediately
				// instead of waiting for the next tick, once a pass on the UI thread has finished.
				case PowerMode.PowerOn:
				case PowerMode.PowerButtonOn:
					lock (PassLock)
					{
						IsIdle = false;
						CurrentValue = -1;
						LSensor_BrightnessChanged();
					}
					break;
				// Every idle, off or suspend state pauses sensor readings until a power-on
				// notification arrives.
				case PowerMode.PowerBacklightIdle:
				case PowerMode.PowerBacklightIdleOff:
				case PowerMode.PowerIdle:
				case PowerMode.PowerOff:
				case PowerMode.PowerSuspend:
					tmrIgnore.Enabled = false;
					IsIdle = true;
					break;

			}
			DebugWrite.WriteString(newMode.ToString() + " -> Idle: " + IsIdle.ToString());
		}

		private void PowerManagement_PowerIdle()
		{
			PowerUpCount = 1;
			tmrIgnore.Enabled = false;
			IsIdle = true;
			//Microsoft power management is too confused to tell a good wakeup notification
			//from a bad one; it throws PowerUp at us each time the LCD turns on.
			//So we need to throw these notifications away and remain idle until we
			//receive a valid wakeup notification.
		}

		private void PowerManagement_PowerUp()
		{
			if (tmrIgnore.Enabled)
			{
				return;
			}
			//Ignore every other valid wakeup notification.
			//This is because we get either two notifications every time LCD
			//power is raised, or none at all.
			PowerUpCount++;
			if ((PowerUpCount % 2) != 0)
			{
				tmrIgnore.Enabled = false;
				IsIdle = true;
				return;
			}
			tmrIgnore.Enabled = true;
		}

		private void PowerManagement_PowerDown()
		{
			PowerUpCount = 1;
			tmrIgnore.Enabled = false;
			IsIdle = true;
		}
		
		/// <summary>
		/// Returns the executable name of the process that owns the foreground window, or an empty
		/// string if none matches. The foreground window is queried again for every process in the
		/// snapshot.
		/// </summary>
		private static string GetForegroundExeName()
		{
			string procName = "";
			// Create a snapshot of processes
			
			IntPtr hSnapshot = CreateToolhelp32Snapshot(SnapshotFlags.TH32CS_SNAPPROCESS | SnapshotFlags.TH32CS_SNAPNOHEAPS, 0);
			IntPtr processHandle = IntPtr.Zero;

			PROCESSENTRY32 processEntry = new PROCESSENTRY32();
			PROCESSENTRY32 pe32;
			// The buffer starts with only dwSize filled in, which Process32First requires. A
			// return of 1 means another entry was copied into the buffer.
			byte[] buffer = processEntry.ToByteArray();
			string sList = "";
			int result = Process32First(hSnapshot, buffer);
			while (result == 1)
			{
				pe32 = new PROCESSENTRY32(buffer);
				sList += pe32.szExeFile + "\r\n";
				processHandle = OpenProcess(PROCESS_ALL_ACCESS, false, pe32.th32ProcessID);

				// Determine if the process is in the foreground
				IntPtr hFGW= GetForegroundWindow();
				uint fgProcessId;
				GetWindowThreadProcessId(hFGW, out fgProcessId);						

				if(fgProcessId!=0 && pe32.th32ProcessID==fgProcessId)
				{
					procName = pe32.szExeFile;
					CloseHandle(processHandle);
					break;
				}
				CloseHandle(processHandle);
				result = Process32Next(hSnapshot, buffer);
			}
			CloseToolhelp32Snapshot(hSnapshot);
			
			return procName;

		}

		private static void LSensor_BrightnessChanged()
		{
			if(IsIdle)
				return;
			
			Sensors.HTCLightSensor light = new Sensors.HTCLightSensor();
			double lumens = 0;
			// Six readings are averaged to smooth out single noisy samples from the sensor.
			for (int i = 1; i <= 6; i++)
			{
				lumens += light.GetLumens();
			}
			lumens /= 6;
			
			light.Dispose();
			
			DebugString = DateTime.Now.ToLongTimeString()+"\r\n";
			DebugString += lumens.ToString("0.00")+"\r\n";
			
			// A value of -1 means the last applied level is unknown. It is read back from the
			// device setting that matches the current power source. Power-on resets it to -1.
			if (CurrentValue == -1)
			{
				if (IsACDC() == true)
					HTCUtilGetOnPowerBrightnessLevel(ref CurrentValue);
				else
					HTCUtilGetOnBatteryBrightnessLevel(ref CurrentValue);
			}
			int NewValue = CurrentValue;
			// The level indexes Between, so it is clamped to the last entry before any lookup.
			if (NewValue >= Between.Length)
				NewValue = Between.Length - 1;

			// The device limits are read only once, while they still hold -1, and are then cached
			// for the life of the process.
			if (MaxBright == -1)
				HTCUtilGetBacklightMaxBrightness(ref MaxBright);
			if (MinBright == -1)
				HTCUtilGetBacklightMinBrightness(ref MinBright);
			if (NewValue < MinBright)
				NewValue = MinBright;
			if (NewValue > MaxBright)
				NewValue = MaxBright;
			bool isFixed = false;

			if (CurrentValue >= MinBright && CurrentValue <= MaxBright)
			{
				string[] Range = Between[CurrentValue].Split(new char[] { ',' });

				int Min = Convert.ToInt32(Range[0]);
				int Max = Convert.ToInt32(Range[1]);


				// The hysteresis check keeps the current level while the light stays in its range
				// widened downward by 20%. For "21,40", Min2 is 16.8, so the level holds for any
				// average from 16.8 to 40. A floor of 0.1 stops a zero minimum from widening the
				// range to include darkness.
				double Min2 = Min - .2 * Min;
				if (Min2 <= 0)
					Min2 = .1;
				// The "-1,-1" placeholder and any range starting at 0 never take part in the
				// hysteresis check. They are only reached by the scan below.
				if (Min != -1 && Max != -1 && Min != 0)
				{
					if (lumens >= Min2 && lumens <= Max)
					{
						NewValue = CurrentValue;
						isFixed = true;
					}
				}
			}
			if (isFixed == false)
			{
				// The scan starts at MinBright, so levels below the device minimum are never
				// chosen. If no range matches, NewValue keeps the clamped current level.
				for (int i = MinBright; i < Between.Length; i++)
				{
					string[] Range = Between[i].Split(new char[] { ',' });

					int Min = Convert.ToInt32(Range[0]);
					int Max = Convert.ToInt32(Range[1]);

					if (lumens >= Min && lumens <= Max)
					{
						NewValue = i;
						break;
					}
				}
			}


			bool isException = false;
			if (ExceptionNames.Length > 0)
			{
				for (int i = 0; i < ExceptionNames.Length; i++)
				{
					if (ExceptionNames[i] != null && ExceptionNames[i].Length > 0)
					{
						// A name containing ".exe" is compared with the foreground process's file
						// name. Any other name is taken as a window title and matched with
						// FindWindow below. A ".exe" entry that does not match moves straight on
						// to the next entry.
						if (ExceptionNames[i].ToLower().Replace(".exe", "") != ExceptionNames[i].ToLower())
						{
							string fgexe = GetForegroundExeName();
							if (ExceptionNames[i].ToLower() == fgexe.ToLower())
							{
								// An "a" anywhere in the level code keeps the backlight on. "i"
								// followed by a number adds to the computed level, "d" followed by
								// a number subtracts, and a plain number sets the level. For
								// example, "ai2" with a computed level of 4 gives 6 and holds the
								// backlight. The result is always clamped to MinBright..MaxBright.
								// ExceptionLevels must have at least as many entries as
								// ExceptionNames.
								string Value = ExceptionLevels[i];
								int nVal = NewValue;
								if (Value.Replace("a", "") != Value)
									isException = true;
								Value = Value.Replace("a", "");
								if (Value.Replace("i", "") != Value)
								{
									nVal = NewValue + Convert.ToInt32(Value.Replace("i", ""));
								}
								else if (Value.Replace("d", "") != Value)
								{
									nVal = NewValue - Convert.ToInt32(Value.Replace("d", ""));
								}
								else
									nVal = Convert.ToInt32(Value);
								if (nVal < MinBright)
									nVal = MinBright;
								if (nVal > MaxBright)
									nVal = MaxBright;
								NewValue = nVal;
								break;
							}
							continue;
						}
						IntPtr myID = FindWindow(IntPtr.Zero, ExceptionNames[i]);
						IntPtr fgID = GetForegroundWindow();
						if (myID != IntPtr.Zero && fgID == myID)
						{
							string Value = ExceptionLevels[i];
							int nVal = NewValue;
							if (Value.Replace("a", "") != Value)
								isException = true;
							Value = Value.Replace("a", "");
							if (Value.Replace("i", "") != Value)
							{
								nVal = NewValue + Convert.ToInt32(Value.Replace("i", ""));
							}
							else if (Value.Replace("d", "") != Value)
							{
								nVal = NewValue - Convert.ToInt32(Value.Replace("d", ""));
							}
							else
								nVal = Convert.ToInt32(Value);
							if (nVal < MinBright)
								nVal = MinBright;
							if (nVal > MaxBright)
								nVal = MaxBright;
							NewValue = nVal;
							break;
						}
					}
				}
			}
			
			// While a keep-on exception is in the foreground, the BKL1: device is held at D0 and
			// the idle timer is reset on every pass. The requirement is taken only once and is
			// released on the first pass without such an exception.
			if (isException && PowerHandle.Equals(IntPtr.Zero))
				PowerHandle = SetPowerRequirement("BKL1:", CEDevicePowerState.D0, POWER_NAME, IntPtr.Zero, 0);
			if (isException)
				SystemIdleTimerReset();
			if (isException == false && PowerHandle.Equals(IntPtr.Zero) == false)
			{
				ReleasePowerRequirement(PowerHandle);
				PowerHandle = IntPtr.Zero;
			}
			try
			{
				DebugString += CurrentValue + " " + NewValue + "\r\n";
				// The device is written only when the previous level was a valid one. CurrentValue
				// takes the new level either way, so a first out-of-range reading only primes the
				// value for the next pass. The same level is written to both the battery and the
				// external power settings.
				if (CurrentValue >= MinBright && CurrentValue <= MaxBright)
				{
					if (CurrentValue != NewValue)
						HTCUtilSetOnBatteryBrightnessLevel(ref NewValue);
					if (CurrentValue != NewValue)
						HTCUtilSetOnPowerBrightnessLevel(ref NewValue);
				}
				CurrentValue = NewValue;
			}
			catch{}
			
		}

		/// <summary>
		/// A Values entry first marks all eleven Between slots unused ("-1,-1") and then fills them
		/// in order. More than eleven entries will not fit the fixed array. Empty entries in
		/// ExceptionNames and ExceptionLevels stay null, and the brightness pass skips null names.
		/// </summary>
		private static void LoadOptions()
		{
			if (System.IO.File.Exists(StartupPath + "\\settings.xml"))
			{
				System.Xml.XmlTextReader xrdr = new System.Xml.XmlTextReader(StartupPath + "\\settings.xml");
				// A null resolver stops the reader from fetching external DTDs or entities
				// referenced by the settings file.
				xrdr.XmlResolver = null;
				try
				{
					while (xrdr.Read())
					{
						if (xrdr.Name == "Values")
						{
							string valu = xrdr.ReadString();
							string[] split = valu.Split(new char[] { '|' });
							for (int s = 0; s < Between.Length; s++)
								Between[s] = "-1,-1";
							for (int i = 0; i < split.Length; i++)
							{
								if (split[i] != null && split[i].Length > 0)
									Between[i] = split[i];
							}
						}
						if (xrdr.Name == "Debug")
							DebugWrite.Debug = Convert.ToBoolean(xrdr.ReadString());
						if (xrdr.Name == "UpdateInterval")
							UpdateInterval = Convert.ToInt32(xrdr.ReadString());
						if (xrdr.Name == "Enabled")
							isEnabled = Convert.ToBoolean(xrdr.ReadString());
						if (xrdr.Name == "ExceptionNames")
						{
							string valu = xrdr.ReadString();
							string[] split = valu.Split(new char[] { '|' });
							ExceptionNames = new string[split.Length];
							for (int i = 0; i < split.Length; i++)
							{
								if (split[i] != null && split[i].Length > 0)
									ExceptionNames[i] = split[i];
							}
						}
						if (xrdr.Name == "ExceptionLevels")
						{
							string valu = xrdr.ReadString();
							string[] split = valu.Split(new char[] { '|' });
							ExceptionLevels = new string[split.Length];
							for (int i = 0; i < split.Length; i++)
							{
								if (split[i] != null && split[i].Length > 0)
									ExceptionLevels[i] = split[i];
							}
						}
					}
				}
				finally
				{
					xrdr.Close();
				}
			}
			try
			{
				// While this program is enabled, the system's own LightDetectOn setting is
				// switched off. A missing value reads as 0 and is left untouched.
				int lExist = (int)Registry.GetValue("HKEY_CURRENT_USER\\ControlPanel\\BackLight", "LightDetectOn", 0);
				if (lExist != 0 && isEnabled == true)
				{
					Registry.SetValue("HKEY_CURRENT_USER\\ControlPanel\\BackLight", "LightDetectOn", 0);
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns false when the power status call fails, so the battery brightness setting is
		/// used in that case.
		/// </summary>
		private static bool IsACDC()
		{
			PowerStatus PSS = new PowerStatus();
			if (GetSystemPowerStatus(ref PSS, Marshal.SizeOf(PSS), true) != 0)

				if (PSS.ACLineStatus == ACLineStatus.Online)
					return true;
				else
					return false;
			else
				return false;
		}

		[System.Runtime.InteropServices.DllImport("toolhelp.dll", SetLastError = true)]
		public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		[System.Runtime.InteropServices.DllImport("toolhelp.dll", SetLastError = true)]
		public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

		[System.Runtime.InteropServices.DllImport("toolhelp.dll", SetLastError = true)]
		public static extern bool CloseToolhelp32Snapshot(IntPtr hSnapshot);

		/// <summary>
		/// The OpenProcess function opens an existing process object.
		/// http://msdn.microsoft.com/library/en-us/dllproc/base/openprocess.asp
		/// </summary>
		/// <param name="dwDesiredAccess"></param>
		///   The access to the process object. 
		/// <param name="bInheritHandle"></param>
		///   If this value is TRUE, processes created by this process will inherit the handle. Otherwise, the processes do not inherit this handle.
		/// <param name="dwProcessId"></param>
		///   The identifier of the local process to be opened.
		/// <returns></returns>
		///   If the function succeeds, the return value is an open handle to the specified process.
		///   If the function fails, the return value is null. 
		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		private static extern IntPtr OpenProcess(uint flags, bool fInherit, uint PID);

		/// <summary>
		/// The CloseHandle function closes an open object handle.
		/// http://msdn.microsoft.com/library/en-us/fileio/base/closehandle.asp
		/// </summary>
		/// <param name="handle">
		///  Internally this type is defined as void *.
		/// </param>
		/// <returns>
		///  Returns true on success or false on failure
		/// </returns>
		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hHandle);

		[System.Runtime.InteropServices.DllImport("toolhelp.dll", SetLastError = true)]
		internal static extern int Process32First(IntPtr handle, byte[] pe);

		[System.Runtime.InteropServices.DllImport("toolhelp.dll", SetLastError = true)]
		internal static extern int Process32Next(IntPtr handle, byte[] pe);

		[System.Runtime.InteropServices.DllImport("coredll", SetLastError = true)]
		internal extern static UInt32 GetWindowThreadProcessId(IntPtr hwnd, out uint lpdwProcessId);
		
		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		private static extern IntPtr FindWindow(IntPtr wClass, string title);

		[System.Runtime.InteropServices.DllImport("coredll.dll", SetLastError = true)]
		private static extern IntPtr GetForegroundWindow();

		[System.Runtime.InteropServices.DllImport("toolhelp.dll", SetLastError = true)]
		private static extern IntPtr CreateToolhelp32Snapshot(SnapshotFlags dwFlags, uint processid);

		[System.Runtime.InteropServices.DllImport("coredll.dll", EntryPoint = "GetSystemPowerStatusEx2", SetLastError = true)]
		private static extern int GetSystemPowerStatus(ref PowerStatus powerStatus, int length, bool update);

		/// <summary>
		/// This one-shot 1 ms timer starts the update timer once the form's message loop is
		/// running.
		/// </summary>
		private void tmrStart_Tick(object sender, System.EventArgs e)
		{
			tmrStart.Enabled = false;
			tmrUpdate.Enabled = true;
		}

		/// <summary>
		/// The form is hidden again whenever it gains focus, is activated or is validated, so it
		/// never stays on screen.
		/// </summary>
		private void frmMain_GotFocus(object sender, System.EventArgs e)
		{
			ShowWindow(this.Handle, SW_HIDE);
		}

		private void frmMain_Activated(object sender, System.EventArgs e)
		{
			ShowWindow(this.Handle, SW_HIDE);
		}

		private void frmMain_Validated(object sender, System.EventArgs e)
		{
			ShowWindow(this.Handle, SW_HIDE);
		}

		private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			tmrLastVal.Enabled = false;
			this.Closing -= new System.ComponentModel.CancelEventHandler(this.frmMain_Closing);
			Application.Exit();
		}

		private void tmrIgnore_Tick(object sender, System.EventArgs e)
		{
			tmrIgnore.Enabled = false;
			IsIdle = false;
		}


		private void tmrLastVal_Tick(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// The interval is applied again on every tick, so a reloaded UpdateInterval takes effect
		/// from the next tick.
		/// </summary>
		private void tmrUpdate_Tick(object sender, System.EventArgs e)
		{
			tmrUpdate.Interval = UpdateInterval;
			ShowWindow(myHandle, SW_HIDE);
			if (isEnabled == true)
				lock (PassLock)
					LSensor_BrightnessChanged();
			if(System.IO.File.Exists(StartupPath + "\\close"))
			{
				try
				{
					System.IO.File.Delete(StartupPath + "\\close");
					Close();
				}
				catch { }
			}
			// The reload marker file is deleted before the options are read. If the delete throws,
			// the options are not reloaded.
			if(System.IO.File.Exists(StartupPath + "\\reload"))
			{
				try
				{
					System.IO.File.Delete(StartupPath + "\\reload");
					lock (PassLock)
						LoadOptions();
				}
				catch { }
			}
		}

		private static int CurrentValue = -1;
		private static string DebugString = "";

		#region Windows Form Designer generated code
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer tmrStart;
		private System.Windows.Forms.Timer tmrIgnore;
		private System.Windows.Forms.Timer tmrLastVal;
		private System.Windows.Forms.Timer tmrUpdate;
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			
				if( disposing )
				{
					if (components != null) 
					{
					  components.Dispose();
					}
				}
				// Clearing loopUntil ends the listener thread within one 200 ms wait.
				base.Dispose( disposing );
			StopPowerNotifications(mPowerNotificationHandle);
			loopUntil = false;
			CloseMsgQueue(mMsgQueueHandle);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.tmrStart = new System.Windows.Forms.Timer();
			this.tmrIgnore = new System.Windows.Forms.Timer();
			this.tmrLastVal = new System.Windows.Forms.Timer();
			this.tmrUpdate = new System.Windows.Forms.Timer();
			this.SuspendLayout();
			// 
			// tmrStart
			// 
			this.tmrStart.Enabled = true;
			this.tmrStart.Interval = 1;
			this.tmrStart.Tick += new System.EventHandler(this.tmrStart_Tick);
			// 
			// tmrIgnore
			// 
			this.tmrIgnore.Interval = 3000;
			this.tmrIgnore.Tick += new System.EventHandler(this.tmrIgnore_Tick);
			// 
			// tmrLastVal
			// 
			this.tmrLastVal.Interval = 500;
			this.tmrLastVal.Tick += new System.EventHandler(this.tmrLastVal_Tick);
			// 
			// tmrUpdate
			// 
			this.tmrUpdate.Interval = 2000;
			this.tmrUpdate.Tick += new System.EventHandler(this.tmrUpdate_Tick);
			// 
			// frmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.Name = "frmMain";
			this.Text = "G-Light Runner";
			this.Activated += new System.EventHandler(this.frmMain_Activated);
			this.GotFocus += new System.EventHandler(this.frmMain_GotFocus);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.frmMain_Closing);
			this.Validated += new System.EventHandler(this.frmMain_Validated);
			this.ResumeLayout(false);

		}
		#endregion
	}

}
